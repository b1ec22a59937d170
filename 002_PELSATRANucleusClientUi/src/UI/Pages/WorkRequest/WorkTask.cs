/*
 * Shows and edits one work order task, chosen by the route id, as an authorized Blazor form.
 * GetViewModel loads the task and then fills the page state from it: the status label and colour,
 * file links, the checklist copy, the request and task types, and the current user's draft
 * timesheets. The permission helpers (CanEdit, DisableArchive, CanAddRecord and others) read Model
 * and _requestType, so their answers depend on the last load. OnSubmit syncs the checklist item by
 * item before it sends the task update. Archive and delete both send an update with a flag set,
 * and the timesheet dialogs reload the page after a successful save.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PELSATRA;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System.Reflection;
using Color = MudBlazor.Color;
using Routes = PELSATRA.Nucleus.Client.UI.Routes;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;

[Route("/workrequests/tasks/archive/{Id:int}")]
[Authorize]
public partial class WorkTask : BaseGenericForm<WorkOrderTaskUpdateViewModel>
{
    /// <summary>
    /// Logs group and field names at debug level during initialization, and the failure message
    /// when archiving or deleting fails.
    /// </summary>
    private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds one expanded group for each distinct GroupName among Fields; it is built once in
    /// OnInitialized.
    /// </summary>
    protected List<ExpansionGroup> groups = new();

    [Parameter]
    public int Id { get; set; }

    [CascadingParameter]
    public SessionState SessionState { get; set; }

    /// <summary>
    /// OnSubmit calls AddItem on this component with no null check, so it has to be assigned before
    /// a submit.
    /// </summary>
    private CheckListArea CheckListArea { get; set; }

    [Inject]
    private IModelService<WorkOrderTaskCheckListItem> ChecklistService { get; set; }

    /// <summary>
    /// Holds the editable links built from Model.LanLinks on each load; OnSubmit writes it back
    /// into Model.LanLinks.
    /// </summary>
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();

    private FileLinks FileLinks { get; set; }

    [Inject]
    private IMapper Mapper { get; set; }

    [Inject]
    private IWorkRequestPipelineService PipelineService { get; set; }

    [Inject]
    private IModelService<WorkOrderTaskMessage> MessageService { get; set; }

    [Inject]
    private IModelService<WorkOrderTask> WorkOrderTaskService { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IModelService<WorkTaskType> TaskTypeService { get; set; }

    [Inject]
    private IModelService<WorkRequestType> RequestTypeService { get; set; }

    [Inject]
    private IModelService<TimesheetRecord> TimesheetRecordService { get; set; }

    [Inject]
    private IModelService<WorkOrderTaskCheckListItem> WorkOrderTaskCheckListItemService { get; set; }

    [Inject]
    private IDialogService DialogService { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private IModelService<Timesheet> TimesheetService { get; set; }

    [Inject]
    private IModelService<User> UserService { get; set; }

    /// <summary>
    /// Working copy of Model.CheckList. An Id of 0 marks an item not yet saved, and OnSubmit
    /// compares this list with Model.CheckList to choose creates, updates and deletes.
    /// </summary>
    private ICollection<CheckListArea.ChecklistItem> _checkListItems = new List<CheckListArea.ChecklistItem>();

    private bool _loading = true;

    private bool _valid = true;

    private MudForm _form;

    /// <summary>
    /// Set only when the task's request type id is non-zero and the lookup succeeds. While null,
    /// CanEdit returns true and DisableArchive returns true.
    /// </summary>
    private WorkRequestTypeViewModel _requestType;

    private WorkTaskTypeViewModel _taskType;

    /// <summary>
    /// Label and colour for the work request status, both set in GetViewModel.
    /// </summary>
    private string _workRequestStatus;

    private Color _color;

    public override void Refresh()
    {
        _form?.Validate();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Fields with group names "A", "B", "A" give two groups, A and B. Sort then orders them
        // with the default comparer of ExpansionGroup.
        Fields.Select(f => f.GroupName).Distinct().ToList().ForEach(g =>
        {
            groups.Add(new()
            {
                Name = g,
                IsExpanded = true
            });
        });
        groups.Sort();

        _logger.Debug("Groups:");
        groups.ForEach(g => _logger.Debug(g.Name));

        Fields.ToList().ForEach(f => _logger.Debug(f.DisplayName));
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // _loading becomes false only after the first full load, including the type and timesheet
        // lookups.
        await GetViewModel();

        _loading = false;
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    private async ValueTask AddMessage(MessageInput input)
    {
        // Sets ItemId to the route id so the new message is attached to this task.
        input.ItemId = Id;

        var dto = Mapper.Map<WorkOrderTaskMessageInput>(input);
        var response = await MessageService.Create<WorkOrderTaskMessageInput, MessageViewModel>(new ModelRequest<WorkOrderTaskMessageInput>
        {
            Value = dto
        });
        // A null or failed response shows nothing and does not reload the page.
        if (response?.Succeeded ?? false)
        {
            Snackbar.Add("User Message Created!", Severity.Success);
            await GetViewModel();
        }
    }
    
    /// <summary>
    /// Request types that need modifier permission allow editing only for a TaskModifier whose
    /// DataKey contains the type's department, or for an assignee. Anonymous users count as id 0.
    /// Every other request type, including a null one, allows editing once Model is loaded.
    /// </summary>
    private bool CanEdit()
    {
        var userId = SessionState.CurrentUser?.Id ?? 0;
        
        if (Model == null) return false;
        if (_requestType != null && _requestType.NeedsRequestModifierPermission)
        {
            if (SessionState.HasPermissions(Roles.TaskModifier))
            {
                if (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true)
                {
                    return true;
                }
            }
            if (Model.AssigneesIds.Any(a => a == userId))
                return true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only when the current user is the project engineering lead, the project manager or the
    /// task owner.
    /// </summary>
    private bool CanEditDueDate()
    {
        if (SessionState.CurrentUser.Id.Equals(Model.ProjectEngineeringLeadId)
            || SessionState.CurrentUser.Id.Equals(Model.ProjectProjectManagerId)
            || SessionState.CurrentUser.Id.Equals(Model.OwnerId))
            return true;

        return false;
    }

    private async ValueTask GetViewModel()
    {
        var response = await WorkOrderTaskService.Get<WorkOrderTaskUpdateViewModel>(new ModelRequest<int>
        {
            Value = Id
        });

        // When the task load fails, Model keeps its previous value, but the timesheet query below
        // still runs.
        if (response is { Succeeded: true, Result: not null })
        {
            Model = response.Result;

            if (Model != null)
            {
                // Finds the work order's current status among the pipeline statuses available for
                // its status and type. With no match, the label is "To Do".
                var workRequestStatus = (await PipelineService.GetAvailableWorkRequestStatues(Model.WorkOrderStatusId, Model.WorkOrderWorkOrderTypeId))
                    .FirstOrDefault(s => s.StatusId == Model?.WorkOrderStatusId);
                _workRequestStatus = workRequestStatus == null ? "To Do" : workRequestStatus.Name;
                // Status id 4999 gives Success and 5000 gives Error. StatusChanged uses the same
                // 5000 threshold to set or clear CompletedOn.
                if (workRequestStatus == null || workRequestStatus.StatusId < 5000) _color = Color.Success;
                else
                {
                    _color = Color.Error;
                }

                // Rebuilds the links and checklist from the server copy, so any unsaved edits are
                // discarded on every reload.
                _fileLinks = Model.LanLinks.Select(f => new FileLinks.FileLink()
                {
                    Link = f
                }).ToList();

                _checkListItems = Model.CheckList.Select(c => new CheckListArea.ChecklistItem()
                {
                    Id = c.Id,
                    Content = c.Content,
                    IsChecked = c.IsChecked
                }).ToList();
                
                // When the request type id is 0, the lookups for both the request type and the
                // task type are skipped.
                if (Model.WorkOrderWorkOrderTypeId != 0)
                {
                    var requestType = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
                    {
                        Value = Model.WorkOrderWorkOrderTypeId
                    });
                    if (requestType != null && requestType.Succeeded)
                    {
                        if (requestType.Result != null)
                        {
                            _requestType = requestType.Result;
                        }
                    }

                    var taskType = await TaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest<int>
                    {
                        Value = Model.WorkTaskTypeId
                    });
                    if (taskType != null && taskType.Succeeded)
                    {
                        if (taskType.Result != null)
                        {
                            _taskType = taskType.Result;
                        }
                    }
                }

            }
        }

        // Fetches every timesheet and keeps only the current user's timesheets with status 10.
        // CanEditRecord treats that status as draft. The Where query is lazy and is evaluated
        // whenever _timesheets is enumerated.
        var timesheetResponse = await TimesheetService.Get<TimesheetViewModel>(new ModelRequest());

        if (timesheetResponse?.Result != null)
        {
            var timesheets = timesheetResponse.Result;
            _timesheets = timesheets
                .Where(t => t.OwnerId == SessionState.CurrentUser?.Id)
                .Where(t => t.StatusId == 10);
        }
        
        // Forces a render, because this method also runs from dialog and button handlers.
        StateHasChanged();
    }

    private async void OnCancel()
    {
        NavigationManager.NavigateTo("/workrequests/tasks/archive");
    }

    private async Task Duplicate()
    {
        // Passes a mapped copy of Model to the dialog in duplicate mode. The page reloads only
        // when the dialog is not canceled and returns data.
        var modelDuplicate = Mapper.Map<WorkOrderTaskUpdateViewModel>(Model);
        var parameters = new DialogParameters<NewDuplicatedTask>();
        parameters.Add(t => t.Duplicate, true);
        parameters.Add(t => t.ModelToDuplicate, modelDuplicate);
        
        var options = new DialogOptions()
        {
            FullWidth = true,
            MaxWidth = MaxWidth.Large,
        };

        var dialog = await DialogService.ShowAsync<NewDuplicatedTask>("Create Task", parameters, options);
        var dialogResult = await dialog.Result!;
        
        if (!dialogResult.Canceled && dialogResult.Data != null)
        {
            await GetViewModel();
        }
    }

    private async Task OnSubmit()
    {
        if (Model != null)
        {
            // Called before _fileLinks and _checkListItems are read, so anything AddLink or
            // AddItem adds is included in the save.
            FileLinks.AddLink();
            Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();

            CheckListArea.AddItem();
            // Each item with Id 0 is created on its own request and bound to this task's id.
            var newItems = _checkListItems.Where(c => c.Id == 0).Select(c => new WorkOrderTaskCheckListItemViewModel
            {
                Content = c.Content,
                IsChecked = c.IsChecked
            });
            foreach (var append in newItems)
            {
                var newItem = Mapper.Map<WorkOrderTaskCheckListItemInput>(append);
                newItem.WorkOrderTaskId = Model!.Id;
                await ChecklistService.Create<WorkOrderTaskCheckListItemInput,
                    WorkOrderTaskCheckListItemViewModel>(new ModelRequest<WorkOrderTaskCheckListItemInput>
                {
                    Value = newItem
                });
            }

            // Selects local items whose Id matches a server item with different content or checked
            // state. For example, server item 7 "Pump" unchecked against local item 7 checked
            // gives one update.
            var updates = _checkListItems.Where(c =>
                Model.CheckList.Any(i => i.Id == c.Id && (i.Content != c.Content || i.IsChecked != c.IsChecked))).Select(
                    c => new WorkOrderTaskCheckListItemViewModel
                    {
                        Id = c.Id,
                        Content = c.Content,
                        IsChecked = c.IsChecked
                    });

            // Count enumerates the lazy query once, and the foreach enumerates it again. Both give
            // the same result because Model.CheckList does not change until the reload.
            _logger.Debug("Updates: {0}", updates.Count());

            foreach (var checkListUpdate in updates)
            {
                var updateDto = Mapper.Map<WorkOrderTaskCheckListItemInput>(checkListUpdate);
                updateDto.WorkOrderTaskId = Model!.Id;
                await ChecklistService.Update<WorkOrderTaskCheckListItemInput,
                    WorkOrderTaskCheckListItemViewModel>(
                    new ModelRequest<WorkOrderTaskCheckListItemInput>
                    {
                        Value = updateDto
                    });
            }

            // Server items whose id no longer appears in the local list are deleted.
            var deletes = Model.CheckList
                .Where(c => _checkListItems.All(i => i.Id != c.Id)).Select(c => c);

            _logger.Debug("Deletes: {0}", deletes.Count());

            foreach (var delete in deletes)
            {
                await ChecklistService.Delete<WorkOrderTaskCheckListItemViewModel>(new ModelRequest<int>
                {
                    Value = delete.Id!
                });
            }

            // Re-reads all checklist items and keeps this task's items, so the task update carries
            // the server's current checklist, including ids just created.
            var update = Mapper.Map<WorkOrderTaskInput>(Model);
            var newChecklist = await WorkOrderTaskCheckListItemService.Get<WorkOrderTaskCheckListItemViewModel>(new ModelRequest());
            update.CheckList = newChecklist.Result.Where(c => c.WorkOrderTaskId == Model.Id).ToList();
            var taskResponse = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskUpdateViewModel>(
                new ModelRequest<WorkOrderTaskInput>
                {
                    Value = update
                });

            // A successful save shows one success message; a failed one shows each returned
            // message, or a generic error if none came back. A null response skips the feedback,
            // the navigation and the reload.
            if (taskResponse != null)
            {
                if (taskResponse.Succeeded)
                    Snackbar.Add("Task Updated", Severity.Success);
                else if (taskResponse.Messages.Count > 0)
                    foreach (var message in taskResponse.Messages)
                        Snackbar.Add(message, Severity.Error);
                else
                    Snackbar.Add("There was an error updating the Task", Severity.Error);

                // Navigates to this task's route and then reloads, whether or not the update
                // succeeded.
                NavigationManager.NavigateTo(Routes.Task(Id));
                await GetViewModel();

            }

        }

    }

    /// <summary>
    /// Finds the static field whose value has the same string form as value, removes "Id" from its
    /// name, then humanizes and titleizes it. A field named "InProgressId" gives "In Progress".
    /// With no match, the result is "".
    /// </summary>
    private string StatusToString(IEnumerable<FieldInfo> statuses, object value)
    {
        var typeName = statuses.FirstOrDefault(s => s.GetValue(null)?.ToString() == value.ToString())?.Name
            .Replace("Id", "")
            .Humanize().Titleize();

        return typeName ?? "";
    }

    /// <summary>
    /// Both values go through Convert.ToInt32. When the new status differs, the field takes it;
    /// 5000 or above sets CompletedOn to the UTC now, and anything lower clears it.
    /// </summary>
    private async ValueTask StatusChanged(IGenericFormField<WorkOrderTaskUpdateViewModel> field, object status)
    {
        var statusId = Convert.ToInt32(field.Value);
        var newStatus = Convert.ToInt32(status);
        Console.WriteLine(newStatus);

        if (statusId != newStatus)
        {
            field.Value = newStatus;

            if (newStatus < 5000)
                Model.CompletedOn = null;
            else
                Model.CompletedOn = DateTime.UtcNow;

            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns false to enable archiving. Status 10 enables it once a request type is loaded.
    /// Status 10 or 5000 and above enables it when the type needs no permission, or when the user
    /// is a RequestModifier whose DataKey contains the department. For example, status 300 stays
    /// disabled.
    /// </summary>
    private bool DisableArchive()
    {
        if (_requestType == null) return true;

        var statusShouldBeFinished = Model.StatusId == 10 || Model.StatusId >= 5000;

        var userCanModify = SessionState.HasPermissions(Roles.RequestModifier);
        var userIsModifier = userCanModify && SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true;

        if (Model.StatusId == 10) return false;
        if (_requestType.NeedsRequestModifierPermission & userIsModifier & statusShouldBeFinished) return false;
        if (!_requestType.NeedsRequestModifierPermission & statusShouldBeFinished) return false;
        return true;
    }

    private async ValueTask ArchiveTask()
    {
        try
        {
            // Archives by sending the mapped task with IsArchived set. A null or failed response
            // is thrown into the catch, which logs it and shows an error.
            var dto = Mapper.Map<WorkOrderTaskInput>(Model);
            dto.IsArchived = true;
            var response =
                await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskInput>
                    {
                        Value = dto
                    });

            if (response == null || !response.Succeeded) throw new Exception("There was an error archiving the task");

            Snackbar.Add("Task has been archived!", Severity.Success);
            NavigationManager.NavigateTo("/workrequests/tasks/archive");
            // Requests the render through InvokeAsync so it runs on the renderer's context.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.Error("WorkTasks: " + ex.Message);
            Snackbar.Add("There was an error archiving the task", Severity.Error);
        }
    }

    /// <summary>
    /// Returns only records on the current user's own timesheets, ordered by date.
    /// </summary>
    private IEnumerable<TimesheetRecordViewModel> GetRecords() => Model.Records
        .Where(r => r.Timesheet.OwnerId.Equals(SessionState.CurrentUser.Id))
        .OrderBy(r => r.Date);
    
    /// <summary>
    /// A record is editable only when its timesheet has status 10 and belongs to the current user.
    /// </summary>
    private bool CanEditRecord(TimesheetRecordViewModel record)
    {
        var timesheetDraft = record.Timesheet.StatusId.Equals(10);
        var ownedByUser = record.Timesheet.OwnerId.Equals(SessionState.CurrentUser.Id);
        return timesheetDraft && ownedByUser;
    }

    /// <summary>
    /// Only assignees of the task may add timesheet records.
    /// </summary>
    private bool CanAddRecord()
    {
        return Model.AssigneesIds.Contains(SessionState.CurrentUser.Id);
    }

    /// <summary>
    /// Stays empty until GetViewModel's timesheet fetch returns a result.
    /// </summary>
    private IEnumerable<TimesheetViewModel> _timesheets = Enumerable.Empty<TimesheetViewModel>();

    /// <summary>
    /// Opens the dialog with the task id and the draft timesheets. A TimesheetRecordInput returned
    /// by the dialog is upserted as a one-item range, and only a non-empty result counts as
    /// success.
    /// </summary>
    private async void AddRecord()
    {
        var parameters = new DialogParameters
        {
            {"TaskId", Model.Id},
            {"AvailableTimesheets", _timesheets},
        };
        
        var dialog = await DialogService.ShowAsync<AddTimesheetRecord>("Add Record", parameters);
        if ((await dialog.Result).Data is TimesheetRecordInput input)
        {
            var response = await TimesheetRecordService.UpsertRange<TimesheetRecordInput, TimesheetRecordViewModel>(
                new ServiceRequest<IEnumerable<TimesheetRecordInput>>(new[] { input }));
            
            if (response?.Result?.Any() == true)
            {
                Snackbar.Add("Timesheet Record Added", Severity.Success);
                
                await GetViewModel();
            }
            else
            {
                Snackbar.Add("There was an error creating the Timesheet Record", Severity.Error);
            }
        }
    }
    
    /// <summary>
    /// Updates one record in place and shows the outcome, without reloading the page.
    /// </summary>
    private async Task SaveRecords(TimesheetRecordViewModel record)
    {
        var input = Mapper.Map<TimesheetRecordInput>(record);
        var response = await TimesheetRecordService.Update<TimesheetRecordInput, TimesheetRecordViewModel>(
            new ModelRequest<TimesheetRecordInput>
            {
                Value = input
            });

        if (response.Succeeded)
        {
            Snackbar.Add("Timesheet Record Updated", Severity.Success);
        }
        else
        {
            Snackbar.Add("There was an error updating the Timesheet Record", Severity.Error);
        }
    }

    /// <summary>
    /// Deletes by sending the mapped task with IsDeleted set through Update, with the same error
    /// handling and navigation as ArchiveTask.
    /// </summary>
    private async ValueTask DeleteTask()
    {
        try
        {
            var dto = Mapper.Map<WorkOrderTaskInput>(Model);
            dto.IsDeleted = true;
            var response =
                await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskInput>
                    {
                        Value = dto
                    });

            if (response == null || !response.Succeeded) throw new Exception("There was an error deleting the task");

            Snackbar.Add("Task has been deleted!", Severity.Success);
            NavigationManager.NavigateTo("/workrequests/tasks/archive");
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.Error("WorkTasks: " + ex.Message);
            Snackbar.Add("There was an error deleting the task", Severity.Error);
        }
    }

    /// <summary>
    /// Looks up the owner of the record's timesheet and returns their full name, or "" when no user
    /// comes back.
    /// </summary>
    public async ValueTask<string> GetOwnerName(TimesheetRecordViewModel record)
    {
        var response = await UserService.Get<UserViewModel>(new ModelRequest<int>()
        {
            Value = record.Timesheet.OwnerId
        });
        return response.Result?.FullName ?? "";
    }
}
