/*
 * A Blazor page that creates a work-order task, optionally prefilled as a copy of an existing one.
 * When Duplicate is set, initialization maps ModelToDuplicate into Model and moves its checklist
 * and LAN links into local collections that child components edit. Submission runs in three steps:
 * create the task, post each queued message against the new id, then send an update that attaches
 * the checklist. Changing the project clears the work order, and choosing a work order picks a
 * task type and merges the work order's additional data into the model.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using static PELSATRA.Nucleus.Client.UI.Components.CheckListArea;
using static PELSATRA.Nucleus.Client.UI.Components.FileLinks;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.Attributes;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest
{
    [Route("/workrequests/tasks/duplicate")]
    [Authorize]
    public partial class NewDuplicatedTask : AddModel<WorkOrderTask, WorkOrderTaskUpdateViewModel>
    {
        #region Properties

        [Parameter]
        public bool CanDuplicate { get; set; }

        [Parameter]
        public int? ProjectId { get; set; }

        [Parameter]
        public int? WorkOrderId { get; set; }


        [Inject]
        private IMapper Mapper { get; set; }

        #endregion

        #region Parameters

        /// <summary>
        /// When true, OnInitialized builds Model from ModelToDuplicate. The shown code reads this
        /// flag only there.
        /// </summary>
        [Parameter]
        public bool Duplicate { get; set; }

        /// <summary>
        /// Expected to be non-null when Duplicate is true, because Model.Id is set right after
        /// mapping.
        /// </summary>
        [Parameter]
        public WorkOrderTaskUpdateViewModel ModelToDuplicate { get; set; }

        #endregion

        #region Injections

        [Inject]
        private IModelService<WorkOrderTask> WorkOrderTaskService { get; set; }
        [Inject]
        private IModelService<WorkOrderTaskMessage> MessageService { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private IModelService<WorkRequestType> RequestTypeService { get; set; }
        [Inject]
        private IWorkRequestPipelineService PipelineService { get; set; }
        [Inject]
        private SessionState SessionState { get; set; }
        [Inject]
        private ISnackbar Snackbar { get; set; }
        [Inject]
        private ViewModelService ViewModelService { get; set; }
        [Inject]
        private IModelService<WorkTaskType> WorkTaskTypeService { get; set; }

        #endregion

        public override string CreateButtonText { get; set; } = "Create Task";

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Links edited through the FileLinks component. They reach Model.LanLinks only at submit.
        /// </summary>
        private ICollection<FileLink> _fileLinks = new List<FileLink>();
        private CheckListArea CheckListArea { get; set; }
        private FileLinks FileLinks { get; set; }
        private DialogPage _dialogPage;
        private bool _jsonValid = true;
        private MudForm _form;
        private bool _valid = true;
        /// <summary>
        /// Display copy of the queued messages, rebuilt in full from _messagesInputs on every add.
        /// </summary>
        private List<MessageViewModel> _messages = new List<MessageViewModel>();
        /// <summary>
        /// Messages queued until the task exists, since each one needs the created task's id.
        /// </summary>
        private List<WorkOrderTaskMessageInput> _messagesInputs = new List<WorkOrderTaskMessageInput>();
        /// <summary>
        /// Checklist kept outside Model because items are saved by a second update after the create
        /// call.
        /// </summary>
        private ICollection<ChecklistItem> _checkListItems = new List<ChecklistItem>();

        /// <summary>
        /// The null check covers calls made before the form reference is captured on render.
        /// </summary>
        public override void Refresh() => _form?.Validate();

        protected override async void OnCancel()
        {
            // A missing dialog (null) and a refused close are handled alike: the page resets
            // itself instead.
            if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
            {
                _fileLinks.Clear();
                _messagesInputs.Clear();
                _messages.Clear();
                _checkListItems.Clear();
                // The form is reset before Model is replaced, so the next render shows a blank
                // task.
                await _form.ResetAsync();
                Model = new WorkOrderTaskUpdateViewModel();
                await InvokeAsync(StateHasChanged);
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Model always starts non-null, so later code can read it even when not duplicating.
            Model = new WorkOrderTaskUpdateViewModel();
            if (Duplicate)
            {
                Model = Mapper.Map<WorkOrderTaskUpdateViewModel>(ModelToDuplicate);
                // Id is reset so the copy is sent to Create as a new record and does not carry the
                // source id.
                Model.Id = 0;
                Model.Messages.Clear();

                // Items are re-created with Id 0 and keep their text and checked state. They are
                // then cleared from Model, so a source with 3 items leaves 3 here and none in
                // Model.CheckList.
                _checkListItems = Model.CheckList.Select((c) =>
                {
                    return new ChecklistItem()
                    {
                        Id = 0,
                        IsChecked = c.IsChecked,
                        Content = c.Content
                    };
                }).ToList();
                Model.CheckList.Clear();

                // Each link string is wrapped for the FileLinks component, and Model.LanLinks is
                // emptied until submit rebuilds it.
                _fileLinks = Model.LanLinks.Select((f) =>
                {
                    return new FileLink() { Link = f };
                }).ToList();
                Model.LanLinks.Clear();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // This runs after OnInitialized, so Model already holds any duplicated values. Both
            // lookups below are skipped when the work-order type id is 0.
            await base.OnInitializedAsync();
            // Load Work Request Type for Permissions
            if (Model.WorkOrderWorkOrderTypeId != 0)
            {
                var response = await RequestTypeService.Get<WorkRequestTypeViewModel>(
                new ModelRequest<int>
                {
                    Value = Model.WorkOrderWorkOrderTypeId
                });

                if (response != null && response.Succeeded && response.Result != null)
                {
                    // On a failed or empty response _requestType stays null, and CanEdit then
                    // applies no department rule.
                    _requestType = response.Result;
                }

                // The task type is fetched inside the same guard, so a model without a work-order
                // type loads neither type.
                var taskTypeResponse = await WorkTaskTypeService.Get<WorkTaskTypeViewModel>(
                    new ModelRequest<int>
                    {
                        Value = Model.WorkTaskTypeId
                    });

                if (taskTypeResponse != null && taskTypeResponse.Succeeded && taskTypeResponse.Result != null)
                {
                    _taskType = taskTypeResponse.Result;
                }
            }
        }

        #region Action Methods

        /// <summary>
        /// When duplicate is true, a successful create leaves the user on this page instead of
        /// closing the dialog or navigating away.
        /// </summary>
        protected async void OnSubmit(bool duplicate = false)
        {
            if (_valid && _jsonValid)
            {
                if (await PipelineService.CanAddTask(Model.WorkOrderId))
                {
                    // Called before _fileLinks is read, so any link the component adds is part of
                    // the list copied next.
                    FileLinks.AddLink();
                    Model.LanLinks = _fileLinks.Select((l) => l.Link).ToList();
                    var response = await WorkOrderTaskService.Create<WorkOrderTaskUpdateViewModel, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskUpdateViewModel>()
                    {
                        Value = Model
                    });
                    if (response.Succeeded && response.Result != null)
                    {
                        var createdRequest = response.Result;

                        // Messages are stamped with the new id only after the create call
                        // succeeds.
                        _messagesInputs.ForEach(m => m.ItemId = createdRequest.Id);

                        // A failed message neither stops the loop nor undoes the task. The result
                        // is only passed to ReportCreated.
                        var allSaved = true;
                        foreach (var message in _messagesInputs)
                        {
                            var messageResponse = await MessageService.Create<WorkOrderTaskMessageInput, MessageViewModel>(
                                new ModelRequest<WorkOrderTaskMessageInput>()
                                {
                                    Value = message
                                });
                            if (messageResponse?.Result is null)
                                allSaved = false;
                        }

                        CheckListArea.AddItem();
                        // The update starts from the created task's data, and each checklist item
                        // is added with Id 0 and the new task id.
                        var updateRequest = Mapper.Map<WorkOrderTaskInput>(response.Result);

                        foreach (var item in _checkListItems.Select((c) =>
                        {
                            return new WorkOrderTaskCheckListItemViewModel()
                            {
                                Id = 0,
                                Content = c.Content,
                                IsChecked = c.IsChecked
                            };
                        }))
                        {
                            item.WorkOrderTaskId = response.Result.Id;
                            updateRequest.CheckList.Add(item);
                        }

                        var secondResponse = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput>()
                        {
                            Value = updateRequest
                        });
                        // The task already exists at this point, so a failed checklist update
                        // shows an error but does not delete it and does not navigate.
                        if (secondResponse == null || !secondResponse.Succeeded)
                        {
                            Snackbar.Add("Failed to create Task", Severity.Error);
                            return;
                        }


                        ReportCreated(Snackbar, "Task Created", "messages", allSaved);
                        if (!duplicate)
                        {
                            // Inside a dialog the dialog closes with Model. Otherwise the browser
                            // navigates to the new task's page.
                            if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
                            {
                                NavigationManager.NavigateTo(Routes.Task(response.Result.Id));
                            }
                        }
                    }
                    else if (response.Messages.Count > 0)
                    {
                        // Server messages are shown one snackbar each. With no messages, a generic
                        // error is shown instead.
                        foreach (var msg in response.Messages)
                        {
                            Snackbar.Add(msg, Severity.Error);
                        }
                    }
                    else
                    {
                        Snackbar.Add("Failed to create Task", Severity.Error);
                    }
                }
                else
                {
                    Snackbar.Add("You are not authorized to create a task for this type of work request", Severity.Error);
                }
            }
            // This check sits outside the submit block, so invalid specifications block submission
            // and also show this error.
            if (!_jsonValid)
            {
                Snackbar.Add("Task Specifications Required", Severity.Error);
            }
        }

        private WorkTaskTypeViewModel _taskType;
        private WorkRequestTypeViewModel _requestType;

        private bool CanEdit()
        {
            // With no signed-in user the id is 0, which only matches an assignee id of 0.
            var userId = SessionState.CurrentUser?.Id ?? 0;

            if (Model == null)
            {
                return false;
            }

            // Is only modifiable to users or admins with the request queue permission
            if (_requestType != null && _requestType.NeedsRequestModifierPermission)
            {
                // The user needs the TaskModifier role and a DataKey containing the request type's
                // department. A null user or DataKey counts as false.
                if (!(SessionState.HasPermissions(Roles.TaskModifier) && SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true))
                {
                    // Users without that access may still edit when assigned. For example, user 7
                    // with AssigneesIds [3, 7] gets true.
                    if (Model.AssigneesIds.Any((a) => a == userId))
                    {
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }

        protected override async void OnValueChanged(object sender, IGenericFormField<WorkOrderTaskUpdateViewModel> field)
        {
            _logger.Debug($"Changed : {field.DisplayName}");
            // The base handler runs first, so Model already holds the new field value when the
            // branches below read it.
            base.OnValueChanged(sender, field);
            // Project Change Handler
            if (field.Property.Name == "ProjectId")
            {
                if (Fields.FirstOrDefault(f => f.Property.Name == "WorkOrderId") is IGenericFormField<WorkOrderTaskUpdateViewModel> connectedField)
                {
                    // Clearing the work order and re-entering this handler for it makes the
                    // WorkOrderId branch run again for the changed selection.
                    connectedField.Value = null;
                    OnValueChanged(this, connectedField);
                    await InvokeAsync(StateHasChanged);
                }
            }
            else if (field.Property.Name == "WorkOrderId")
            {
                // Loads the work-order view models and keeps the one whose Id equals
                // Model.WorkOrderId. If none matches, the else branch below clears _taskType.
                var workOrder = (await ViewModelService.GetViewModels(typeof(WorkOrder))).FirstOrDefault(x => x.Id == Model.WorkOrderId) as WorkOrderViewModel;
                IEnumerable<WorkTaskTypeViewModel> types = Enumerable.Empty<WorkTaskTypeViewModel>();
                var response = await WorkTaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest());
                if (response != null && response.Succeeded && response.Result != null)
                {
                    types = response.Result;
                }
                if (workOrder != null && types.Count() > 0)
                {
                    // Takes the first task type bound to the work order's request type. With no
                    // match, _taskType becomes null and Model is left unchanged.
                    _taskType = types.FirstOrDefault(x => x.WorkRequestTypeId == workOrder.WorkOrderTypeId);
                    if (_taskType != null)
                    {
                        Model.WorkTaskTypeId = _taskType.Id;
                        // Newtonsoft returns null for an empty string, so a type or work order
                        // without additional data skips the merge.
                        var taskAdditionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(_taskType?.AdditionalData ?? string.Empty);
                        var workAdditionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder?.AdditionalData ?? string.Empty);
                        if (taskAdditionalData != null && workAdditionalData != null)
                        {
                            // Only the task type's keys are kept, and each value is taken from the
                            // work order when it has that key. For example, task {a:null, b:1} and
                            // work order {a:5, c:9} give {a:5, b:1}.
                            foreach (var key in taskAdditionalData.Keys)
                            {
                                if (workAdditionalData.ContainsKey(key))
                                {
                                    taskAdditionalData[key] = workAdditionalData[key];
                                }
                            }
                            Model.AdditionalData = JsonConvert.SerializeObject(taskAdditionalData);
                        }
                        await InvokeAsync(StateHasChanged);
                    }
                }
                else
                {
                    // Model.WorkTaskTypeId keeps whatever value it had before.
                    _taskType = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Maps the input into a task message, queues it, and rebuilds the whole display list.
        /// Every entry gets the current user's names and the current UTC time, so earlier entries'
        /// times move forward on each add.
        /// </summary>
        private void AddMessage(MessageInput input)
        {
            try
            {
                Console.WriteLine("Adding message");
                var message = Mapper.Map<WorkOrderTaskMessageInput>(input);

                _messagesInputs.Add(message);

                _messages = _messagesInputs.Select((m) =>
                {
                    return new MessageViewModel()
                    {
                        Content = m.Content,
                        OwnerId = m.OwnerId,
                        OwnerFirstName = SessionState.CurrentUser?.FirstName ?? "",
                        OwnerLastName = SessionState.CurrentUser?.LastName ?? "",
                        CreatedOn = DateTime.UtcNow,
                    };
                }).ToList();
                Console.WriteLine($"Message Count: {_messages.Count()}");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Errors are written to the console and swallowed, so a failed add leaves the
                // lists as they were before the failing step.
                Console.WriteLine(ex.Message);
            }
        }

    }
}
