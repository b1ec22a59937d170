/*
 * A Blazor page for creating a manufacturing work order task. It starts with an empty input model
 * and fills in the work order and project from its parameters. When the work order changes, it
 * picks the matching task type and copies values from the work order's additional JSON into that
 * type's JSON template. Messages added before the task exists are held locally and saved one at a
 * time after the task is created. Submitting needs valid form and JSON state plus a pipeline
 * permission check, and on success either closes the hosting dialog or navigates to the new task.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages
{
    [Route("/manufacturing/tasks/new")]
    [Authorize]
    public partial class NewManTask : AddModel<WorkOrderTask, WorkOrderTaskInput>
    {
        private DialogPage _dialogPage = default!;
        private MudForm _form = default!;
        /// <summary>
        /// Must be true for submit to proceed; when it is false, submit shows a "Task
        /// Specifications Required" error.
        /// </summary>
        private bool _jsonValid;
        /// <summary>
        /// The task type matched to the selected work order; it is replaced only when a work order
        /// and at least one task type were found.
        /// </summary>
        private WorkTaskTypeViewModel? _taskType;
        private bool _valid;
        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The Link values in this collection become Model.LanLinks at submit.
        /// </summary>
        private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
        /// <summary>
        /// Display copies rebuilt from _messagesInputs on every add; they are never sent to the
        /// server.
        /// </summary>
        private List<MessageViewModel> _messages = new List<MessageViewModel>();
        /// <summary>
        /// Pending messages; their ItemId can only be set once the task has been created and has an
        /// Id.
        /// </summary>
        private List<WorkOrderTaskMessageInput> _messagesInputs = new List<WorkOrderTaskMessageInput>();

        [Parameter]
        public bool CanDuplicate { get; set; } = false;

        [Inject]
        AutoMapper.IMapper Mapper { get; set; } = default!;

        [Inject]
        IModelService<WorkOrderTask> WorkOrderTaskService { get; set; } = default!;

        [Inject]
        IModelService<WorkOrderTaskMessage> MessageService { get; set; } = default!;

        public override string CreateButtonText { get; set; } = "Create Task";

        [Inject]
        NavigationManager NavigationManager { get; set; } = default!;

        [Inject]
        IWorkRequestPipelineService PipelineService { get; set; } = default!;
        [Inject]
        SessionState SessionState { get; set; } = default!;

        [Inject]
        ISnackbar Snackbar { get; set; } = default!;
        [Parameter]
        public int? ProjectId { get; set; }
        [Parameter]
        public int? WorkOrderId { get; set; }
        [Inject]
        ViewModelService ViewModelService { get; set; } = default!;
        [Inject]
        IModelService<WorkTaskType> WorkTaskTypeService { get; set; } = default!;

        private FileLinks FileLinks { get; set; } = default!;

        public override void Refresh()
        {
            _form?.Validate();
        }
        protected override async void OnCancel()
        {
            // The condition "!= true" covers both a missing dialog and a dialog that refuses to
            // close, and in either case the page resets itself for reuse.
            if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
            {
                _fileLinks?.Clear();
                _messagesInputs.Clear();
                _messages.Clear();
                await _form?.ResetAsync()!;
                Model = new();
                await InvokeAsync(StateHasChanged);
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Model is created here because OnParametersSet runs afterwards and writes WorkOrderId
            // and ProjectId into it.
            Model = new WorkOrderTaskInput();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (WorkOrderId != null)
            {
                Model.WorkOrderId = WorkOrderId.Value;
                // Runs the same change handler a user selection would, so task type and JSON
                // prefilling also happen for a preset work order; if no WorkOrderId field exists,
                // no prefill occurs.
                if (this.Fields.FirstOrDefault(field => field.Property.Name == nameof(Model.WorkOrderId)) is IGenericFormField<WorkOrderTaskInput> formField)
                    OnValueChanged(this, formField);
            }
            if (ProjectId is not null)
            {
                Model.ProjectId = ProjectId.Value;
            }
        }

        /// <summary>
        /// When duplicate is true, the task is created but the page stays open so another task can
        /// be entered.
        /// </summary>
        protected async void OnSubmit(bool duplicate = false)
        {
            if (_valid && _jsonValid)
            {
                // Checked against the chosen work order before anything is saved; false leads to
                // the authorization error below.
                if (await PipelineService.CanAddTask(Model.WorkOrderId))
                {
                    // Called before the links are read into Model.LanLinks.
                    FileLinks.AddLink();
                    Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();
                    var response = await WorkOrderTaskService.Create<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput>{ Value = Model });
                    if (response.Succeeded && response.Result != null)
                    {
                        var item = response.Result;
                        // Every buffered message is pointed at the new task's Id before it is
                        // saved.
                        _messagesInputs.ForEach(m =>
                        {
                            m.ItemId = item.Id;
                        });
                        var allSaved = true;
                        // Each message is created separately; a null result does not stop the
                        // loop, it only clears allSaved, which is passed to ReportCreated.
                        foreach (var message in _messagesInputs)
                        {
                            var messageResponse = await MessageService.Create<WorkOrderTaskMessageInput, MessageViewModel>(new ModelRequest<WorkOrderTaskMessageInput> { Value = message });
                            if (messageResponse?.Result is null)
                                allSaved = false;
                        }
                        ReportCreated(Snackbar, "Task Created", "messages", allSaved);
                        // A dialog host is closed with the model; otherwise the browser goes to
                        // the new task's route.
                        if (!duplicate)
                            if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
                                NavigationManager.NavigateTo(Routes.Task(response.Result.Id));
                    }
                    else if (response.Messages.Count > 0)
                    {
                        // Each server message becomes its own error snackbar; the generic failure
                        // text is shown only when there are none.
                        foreach (string message in response.Messages)
                            Snackbar.Add(message, Severity.Error);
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

            // This check is independent of the branch above, so an invalid form with valid JSON
            // shows no message here.
            if (!_jsonValid)
            {
                Snackbar.Add("Task Specifications Required", Severity.Error);
            }
        }

        protected async override void OnValueChanged(object sender, IGenericFormField<WorkOrderTaskInput> field)
        {
            _logger.Debug("Changed : " + field.DisplayName);

            base.OnValueChanged(sender, field);
            // Only a change of the work order triggers task type lookup and JSON merging.
            if (field.Property.Name == nameof(WorkOrderTask.WorkOrderId))
            {
                // Null when no loaded WorkOrder view model has this Id or the match is not a
                // WorkOrderViewModel.
                var workOrder = (await ViewModelService.GetViewModels(typeof(WorkOrder))).FirstOrDefault(x => x.Id == Model.WorkOrderId) as WorkOrderViewModel;


                var workTaskTypeService = await WorkTaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest());
                var WTTs = Enumerable.Empty<WorkTaskTypeViewModel>();
                // If the request fails or returns no result, WTTs stays empty and no task type is
                // chosen.
                if (workTaskTypeService != null && WTTs != null && workTaskTypeService.Succeeded && workTaskTypeService.Result != null)
                    WTTs = workTaskTypeService.Result;
                if (workOrder != null && WTTs.Count() > 0)
                {
                    // Takes the first task type whose WorkRequestTypeId equals the work order's
                    // WorkOrderTypeId.
                    _taskType = WTTs.FirstOrDefault(x => x.WorkRequestTypeId == workOrder.WorkOrderTypeId);
                    if (_taskType != null)
                    {
                        Model.WorkTaskTypeId = _taskType.Id;
                        Dictionary<string, object>? workTaskJsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(_taskType?.AdditionalData ?? string.Empty);
                        Dictionary<string, object>? workOrderJsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder?.AdditionalData ?? string.Empty);
                        // If either JSON fails to yield a dictionary, AdditionalData is left
                        // unchanged.
                        if (workTaskJsonObject != null && workOrderJsonObject != null)
                        {
                            // The task type's keys define the result. Example: template
                            // {"Length":0,"Colour":""} and work order
                            // {"Length":120,"Priority":"High"} give {"Length":120,"Colour":""},
                            // and keys found only in the work order are dropped.
                            foreach (var key in workTaskJsonObject.Keys)
                            {
                                if (workOrderJsonObject.ContainsKey(key))
                                    workTaskJsonObject[key] = workOrderJsonObject[key];
                            }
                            Model.AdditionalData = JsonConvert.SerializeObject(workTaskJsonObject);
                        }
                        // Re-renders even when no merge happened, because WorkTaskTypeId has
                        // changed.
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the input, buffers it for saving at submit, and refreshes the displayed list; any
        /// exception is only written to the console.
        /// </summary>
        private void AddMessage(MessageInput input)
        {
            try
            {
                Console.WriteLine("Adding message");
                var message = Mapper.Map<WorkOrderTaskMessageInput>(input);
                _messagesInputs.Add(message);
                // The whole display list is rebuilt, so every entry takes the current user's name
                // and the current UTC time, and earlier entries get a new CreatedOn on each add.
                _messages = _messagesInputs.Select(m => new MessageViewModel { Content = m.Content, OwnerId = m.OwnerId, OwnerFirstName = SessionState.CurrentUser?.FirstName ?? "", OwnerLastName = SessionState.CurrentUser?.LastName ?? "", CreatedOn = DateTime.UtcNow }).ToList();
                Console.WriteLine($"Message Count: {_messages.Count()}");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
