/*
 * Loads one work order task by the route Id into a generic form, then lets the user edit it,
 * duplicate it, archive or delete it, post messages and manage their own timesheet records against
 * it. GetViewModel is the central loader: it fetches the task, derives the status label and
 * colour, builds the UI lists for file links and checklist items, resolves the request and task
 * types, and collects the user's timesheets with status 10. Most actions call it again after they
 * succeed. OnSubmit syncs the checklist by comparing the UI list with Model.CheckList before it
 * sends the task update. The permission helpers read SessionState, Model and _requestType, so
 * their answers depend on GetViewModel having run.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using PELSATRA.Nucleus.Client;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

[Route("/manufacturing/workrequests/tasks/archive/{Id:int}")]
[Authorize]
public partial class ManTask : BaseGenericForm<WorkOrderTaskUpdateViewModel>
{
    /// <summary>
    /// Bound from the route segment, which the template restricts to an integer; every load,
    /// message and reload in this page uses it as the task key.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Supplied by an ancestor component; the permission and ownership checks read CurrentUser, its
    /// DataKey and HasPermissions from it.
    /// </summary>
    [CascadingParameter]
    public SessionState SessionState { get; set; }

    /// <summary>
    /// OnSubmit calls AddItem on this before reading _checkListItems, so it must be assigned by the
    /// time a submit runs.
    /// </summary>
    private CheckListArea CheckListArea { get; set; }

    [Inject]
    private IModelService<WorkOrderTaskCheckListItem> ChecklistService { get; set; }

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
    private IModelService<User> UserService { get; set; }

    /// <summary>
    /// Same service type as ChecklistService; OnSubmit writes checklist items through that one and
    /// reads them all back through this one.
    /// </summary>
    [Inject]
    private IModelService<WorkOrderTaskCheckListItem> WorkOrderTaskCheckListItemService { get; set; }

    /// <summary>
    /// One entry per distinct field GroupName, filled once in OnInitialized.
    /// </summary>
    protected List<ExpansionGroup> groups = new();
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private MudForm _form;
    [Inject]
    private IDialogService DialogService { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private IModelService<Timesheet> TimesheetService { get; set; }

    /// <summary>
    /// UI-side copies of Model.CheckList; items not yet saved keep Id 0, which is how OnSubmit
    /// tells new items from stored ones.
    /// </summary>
    private ICollection<CheckListArea.ChecklistItem> _checkListItems = new List<CheckListArea.ChecklistItem>();
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
    /// <summary>
    /// Stays true until the first GetViewModel call in OnInitializedAsync has finished.
    /// </summary>
    private bool _loading = true;
    private WorkRequestTypeViewModel _requestType;
    private WorkTaskTypeViewModel _taskType;
    private string _workRequestStatus;
    private bool _valid = true;
    private Color _color;
    /// <summary>
    /// Holds only the current user's timesheets with status 10; it is passed to the
    /// AddTimesheetRecord dialog as the choices.
    /// </summary>
    private IEnumerable<TimesheetViewModel> _timesheets = Enumerable.Empty<TimesheetViewModel>();

    public override void Refresh()
    {
        // Null-conditional because the form reference may not be assigned yet when Refresh is
        // called.
        _form?.Validate();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Distinct collapses repeated group names, e.g. fields in groups A, B, A give two groups,
        // both expanded; Sort then relies on ExpansionGroup's default comparer.
        Fields.Select(f => f.GroupName).Distinct().ToList().ForEach(g => { groups.Add(new ExpansionGroup() { Name = g, IsExpanded = true }); });
        groups.Sort();

        _logger.Debug("Groups:");
        groups.ForEach(g => {
            _logger.Debug(g.Name);
        });


        Fields.ToList().ForEach(f =>
        {
            _logger.Debug(f.DisplayName);
        });
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // _loading is cleared even when the task fetch failed, so the page stops waiting either
        // way.
        await GetViewModel();
        _loading = false;
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    private async ValueTask AddMessage(MessageInput input)
    {
        // Overwrites ItemId so the message always attaches to this page's task, whatever the input
        // carried.
        input.ItemId = Id;
        var requestInput = Mapper.Map<WorkOrderTaskMessageInput>(input);
        var response = await MessageService.Create<WorkOrderTaskMessageInput, MessageViewModel>(new ModelRequest<WorkOrderTaskMessageInput>() { Value = requestInput });
        // A null or failed response gives no feedback and no reload.
        if (response?.Succeeded ?? false)
        {
            Snackbar.Add("User Message Created!", Severity.Success);
            await GetViewModel();
        }
    }

    private bool CanEdit()
    {
        // Falls back to 0 when no user is signed in, so the assignee check below then only matches
        // an assignee with id 0.
        var userId = SessionState.CurrentUser?.Id ?? 0;
        if (Model == null)
            return false;
        // The restriction applies only when the request type demands it; with no request type
        // loaded, editing is allowed.
        if (_requestType != null && _requestType.NeedsRequestModifierPermission)
        {
            // Needs both the TaskModifier role and a DataKey that contains the request type's
            // Department string.
            if (SessionState.HasPermissions(Roles.TaskModifier) && (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true))
                return true;
            if (Model.AssigneesIds.Any(a => a == userId))
                return true;
            return false;
        }
        return true;
    }


    private bool CanEditDueDate()
    {
        // Expects CurrentUser and Model to be set; the user qualifies as engineering lead, project
        // manager or owner.
        if (SessionState.CurrentUser.Id.Equals(Model.ProjectEngineeringLeadId) ||
            SessionState.CurrentUser.Id.Equals(Model.ProjectProjectManagerId) ||
            SessionState.CurrentUser.Id.Equals(Model.OwnerId))
            return true;
        return false;
    }

    private async ValueTask GetViewModel()
    {
        var response = await WorkOrderTaskService.Get<WorkOrderTaskUpdateViewModel>(new ModelRequest<int>() { Value = Id });
        if (response is { Succeeded: true, Result: not null })
        {
            Model = response.Result;
            if (Model != null)
            {
                // If the task's status is not among the available ones, the label is "To Do" and
                // the colour Success. Otherwise the id picks the colour, e.g. 4999 gives Success
                // and 5000 gives Error.
                var availableStatuses = await PipelineService.GetAvailableWorkRequestStatues(Model.WorkOrderStatusId, Model.WorkOrderWorkOrderTypeId);
                var status = availableStatuses.FirstOrDefault(s => s.StatusId == Model?.WorkOrderStatusId);
                _workRequestStatus = status == null ? "To Do" : status.Name;
                _color = status == null || status.StatusId < 5000 ? Color.Success : Color.Error;
                _fileLinks = Model.LanLinks.Select(f => new FileLinks.FileLink() { Link = f }).ToList() ?? new List<FileLinks.FileLink>();
                _checkListItems = Model.CheckList
                    .Select(c => new CheckListArea.ChecklistItem() { Id = c.Id, Content = c.Content, IsChecked = c.IsChecked })
                    .ToList() ?? new List<CheckListArea.ChecklistItem>();
                // Type lookups run only for a non-zero order type id; otherwise _requestType and
                // _taskType keep whatever they held before, which is null on first load.
                if (Model.WorkOrderWorkOrderTypeId != 0)
                {
                    var requestTypeResponse = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>() { Value = Model.WorkOrderWorkOrderTypeId });
                    if (requestTypeResponse is { Succeeded: true, Result: not null })
                    {
                        _requestType = requestTypeResponse.Result;
                    }

                    var taskTypeResponse = await TaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest<int>() { Value = Model.WorkTaskTypeId});
                    if (taskTypeResponse is { Succeeded: true, Result: not null })
                    {
                        _taskType = taskTypeResponse.Result;
                    }
                }
            }
        }

        // Runs even when the task fetch failed. The Where chain is deferred, so the owner and
        // status filter is applied each time _timesheets is enumerated.
        var timesheetResponse = await TimesheetService.Get<TimesheetViewModel>(new ModelRequest());
        if (timesheetResponse?.Result != null)
        {
            var timesheets = timesheetResponse.Result;
            _timesheets = timesheets.Where(t => t.OwnerId == SessionState.CurrentUser?.Id).Where(t => t.StatusId == 10);
        }

        // Needed because this method also runs from event handlers and dialog callbacks after
        // awaits, where the page would otherwise not re-render.
        StateHasChanged();
    }

    private async void OnCancel()
    {
        // Leaves the page without saving anything.
        NavigationManager.NavigateTo("/workrequests/tasks/archive", false);
        return;
    }

    private async System.Threading.Tasks.Task Duplicate()
    {
        // AutoMapper produces a separate view model for the dialog, so edits made there do not
        // change Model.
        var modelToDuplicate = Mapper.Map<WorkOrderTaskUpdateViewModel>(Model);

        var parameters = new DialogParameters<NewDuplicatedTask>
        {
            { t => t.Duplicate, true },
            { t => t.ModelToDuplicate, modelToDuplicate }
        };

        var options = new DialogOptions() { FullWidth = true, MaxWidth = MaxWidth.Large };
        var dialog = await DialogService.ShowAsync<NewDuplicatedTask>("Create Task", parameters, options);

        var dialogResult = await dialog.Result;

        // The page reloads only when the dialog was confirmed and returned data.
        if (!dialogResult.Canceled && dialogResult.Data != null)
        {
            await GetViewModel();
        }
    }

    private async Task OnSubmit()
    {
        if (Model == null)
            return;
        // Called before the link and checklist lists are read, so whatever these calls add is
        // included in what gets saved.
        FileLinks.AddLink();
        Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();
        CheckListArea.AddItem();
        // Items with Id 0 have never been stored and are created against this task, one request
        // each.
        var newItems = _checkListItems.Where(c => c.Id == 0).Select(c => new WorkOrderTaskCheckListItemViewModel() { Content = c.Content, IsChecked = c.IsChecked });
        foreach (var it in newItems)
        {
            var itInput = Mapper.Map<WorkOrderTaskCheckListItemInput>(it);
            itInput.WorkOrderTaskId = Model.Id;
            var create = await ChecklistService.Create<WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel>(
                new ModelRequest<WorkOrderTaskCheckListItemInput>() { Value = itInput });
        }

        // Updates only stored items whose content or checked state changed, e.g. stored {7,
        // "Wire", false} against UI {7, "Wire", true} sends one update for id 7.
        var updates = _checkListItems.Where(c =>
            Model.CheckList.Any(i => i.Id == c.Id && (i.Content != c.Content || i.IsChecked != c.IsChecked))
        ).Select(c => new WorkOrderTaskCheckListItemViewModel() { Id = c.Id, Content = c.Content, IsChecked = c.IsChecked });

        _logger.Debug("Updates: {0}", updates.Count());

        foreach (var it in updates)
        {
            var itInput = Mapper.Map<WorkOrderTaskCheckListItemInput>(it);
            itInput.WorkOrderTaskId = Model.Id;
            var update = await ChecklistService.Update<WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel>(new ModelRequest<WorkOrderTaskCheckListItemInput>()
            {
                Value = itInput
            });
        }

        // Remove items
        var removals = Model.CheckList
            .Where(c => _checkListItems.All(i => i.Id != c.Id))
            .Select(c => c);
        // Removals are stored items whose Id no longer appears in the UI list; the query is
        // deferred and is evaluated once for Count and again in the loop.
        _logger.Debug("Deletes: {0}", removals.Count());
        foreach (var l in removals)
        {
            await ChecklistService.Delete<WorkOrderTaskCheckListItemViewModel>(new ModelRequest<int>() { Value = l.Id });
        }

        // Mapped after the checklist writes. The input's CheckList is replaced with every
        // checklist item fetched back and filtered to this task, so the update carries the stored
        // state instead of Model's stale list.
        var input = Mapper.Map<WorkOrderTaskInput>(Model);
        var itemsResponse = await WorkOrderTaskCheckListItemService.Get<WorkOrderTaskCheckListItemViewModel>(new ModelRequest());
        input.CheckList = itemsResponse.Result.Where(c => c.WorkOrderTaskId == Model.Id).ToList();
        var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskUpdateViewModel>(new ModelRequest<WorkOrderTaskInput>() { Value = input });
        // With a null response nothing is shown and the page neither navigates nor reloads.
        if (response != null)
        {
            if (response.Succeeded)
            {
                Snackbar.Add("Task Updated", Severity.Success);
            }
            else if (response.Messages.Count > 0)
            {
                foreach (var message in response.Messages)
                {
                    Snackbar.Add(message, Severity.Error);
                }
            }
            else
            {
                Snackbar.Add("There was an error updating the Task", Severity.Error);
            }
            // The page navigates to the task's route and reloads after success and after failure
            // alike.
            NavigationManager.NavigateTo(Routes.Task(Id), false);
            await GetViewModel();
        }
    }

    private string StatusToString(IEnumerable<FieldInfo> statuses, object value)
    {
        // Finds the static field whose value has the same string form as value, removes every "Id"
        // from its name, then humanizes and title-cases it, e.g. "InProgressId" becomes "In
        // Progress"; if nothing matches it returns an empty string.
        return statuses.FirstOrDefault(s => s.GetValue(null)?.ToString() == value.ToString())?.Name.Replace("Id", "").Humanize().Titleize() ?? "";
    }

    private async ValueTask StatusChanged(IGenericFormField<WorkOrderTaskUpdateViewModel> field, object status)
    {
        // Both sides go through Convert.ToInt32 so that boxed values of different types compare as
        // numbers.
        var currentStatus = Convert.ToInt32(field.Value);
        var newStatus = Convert.ToInt32(status);
        Console.WriteLine(newStatus);
        if (currentStatus != newStatus)
        {
            field.Value = newStatus;
            // CompletedOn follows the new status, e.g. 4000 to 5000 stamps the current UTC time
            // and 5000 to 4000 clears it; picking the same status changes nothing.
            if (newStatus >= 5000)
            {
                Model.CompletedOn = DateTime.UtcNow;
            }
            else
            {
                Model.CompletedOn = null;
            }
            StateHasChanged();
        }
    }

    private bool DisableArchive()
    {
        // With no request type loaded the archive action stays disabled.
        if (_requestType == null)
            return true;

        var isComplete = Model.StatusId == 10 || Model.StatusId >= 5000;

        if (SessionState.HasPermissions(Roles.RequestModifier) && (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true))
        {
            _logger.Info($"User has {Roles.RequestModifier} Rights for: {_requestType.Department} Department ");
        }
        var isDepartment = SessionState.HasPermissions(Roles.RequestModifier) && (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true);

        // Status 10 enables archiving whatever the permissions. Otherwise the task must be
        // complete, and where the type needs modifier permission the user must also be a
        // department modifier, e.g. status 5000 without department rights stays disabled.
        if (Model.StatusId == 10)
            return false;

        if (_requestType.NeedsRequestModifierPermission && isDepartment && isComplete)
            return false;
        if (!_requestType.NeedsRequestModifierPermission && isComplete)
            return false;
        return true;
    }

    private async ValueTask ArchiveTask()
    {
        try
        {
            var input = Mapper.Map<WorkOrderTaskInput>(Model);
            input.IsArchived = true;

            var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput>()
            {
                Value = input
            });

            // Failure is thrown into the catch so that a null response, a failed response and a
            // service exception all share one log entry and one error message.
            if (response == null || !response.Succeeded)
                throw new Exception("There was an error archiving the task");

            Snackbar.Add($"Task has been archived!", Severity.Success);

            NavigationManager.NavigateTo("/workrequests/tasks/archive", false);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
            _logger.Error($"WorkTasks: {e.Message}");
            Snackbar.Add("There was an error archiving the task", Severity.Error);
        }
    }

    private IEnumerable<TimesheetRecordViewModel> GetRecords()
    {
        // Shows only records on timesheets the current user owns, oldest date first.
        return Model.Records.Where(r => r.Timesheet.OwnerId.Equals(SessionState.CurrentUser.Id)).OrderBy(r => r.Date);
    }

    private bool CanEditRecord(TimesheetRecordViewModel record)
    {
        // A record is editable only when its timesheet has status 10 and belongs to the current
        // user.
        var status = record.Timesheet.StatusId.Equals(10);
        var owner = record.Timesheet.OwnerId.Equals(SessionState.CurrentUser.Id);

        return status && owner;
    }

    private bool CanAddRecord()
    {
        // Only assignees of the task may add time to it.
        return Model.AssigneesIds.Contains(SessionState.CurrentUser.Id);
    }

    private async void AddRecord()
    {
        var parameters = new DialogParameters();
        parameters.Add("TaskId", Model.Id);
        parameters.Add("AvailableTimesheets", _timesheets);
        var dialog = await DialogService.ShowAsync<AddTimesheetRecord>("Add Record", parameters);
        var dialogResult = await dialog.Result;
        // A cancelled dialog or other result data is ignored. The single record is sent as a
        // one-element upsert, and success is judged by a non-empty result.
        if (dialogResult.Data is TimesheetRecordInput input)
        {
            var response = await TimesheetRecordService.UpsertRange<TimesheetRecordInput, TimesheetRecordViewModel>(new ServiceRequest<IEnumerable<TimesheetRecordInput>>(new[] { input }));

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

    private async Task SaveRecords(TimesheetRecordViewModel record)
    {
        // Sends one record straight to the service; it does not reload the page afterwards.
        var input = Mapper.Map<TimesheetRecordInput>(record);
        var response = await TimesheetRecordService.Update<TimesheetRecordInput, TimesheetRecordViewModel>(new ModelRequest<TimesheetRecordInput>() { Value = input });

        if (response.Succeeded)
        {
            Snackbar.Add("Timesheet Record Updated", Severity.Success);
        }
        else
        {
            Snackbar.Add("There was an error updating the Timesheet Record", Severity.Error);
        }
    }

    private async ValueTask DeleteTask()
    {
        try
        {
            var input = Mapper.Map<WorkOrderTaskInput>(Model);
            // Deletion is sent as a task update with IsDeleted set, following the same error path
            // as ArchiveTask.
            input.IsDeleted = true;

            var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput>()
            {
                Value = input
            });

            if (response == null || !response.Succeeded)
                throw new Exception("There was an error deleting the task");

            Snackbar.Add($"Task has been deleted!", Severity.Success);

            NavigationManager.NavigateTo("/workrequests/tasks/archive", false);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
            _logger.Error($"WorkTasks: {e.Message}");
            Snackbar.Add("There was an error deleting the task", Severity.Error);
        }
    }

    public async ValueTask<string> GetOwnerName(TimesheetRecordViewModel record)
    {
        // Looks the owner up per call and returns an empty string when no user comes back.
        var response = await UserService.Get<UserViewModel>(new ModelRequest<int>() { Value = record.Timesheet.OwnerId });

        return response.Result?.FullName ?? "";
    }
}
