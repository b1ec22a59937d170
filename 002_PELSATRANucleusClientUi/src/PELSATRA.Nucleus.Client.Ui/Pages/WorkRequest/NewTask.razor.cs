/*
 * A routed, authorized Blazor page that fills in a WorkOrderTaskInput through the generic add form
 * and creates the task along with any messages queued on the page. Model is the shared state.
 * OnInitialized creates it, and OnParametersSet fills in the work order and project.
 * OnValueChanged sets the task type and merged specification JSON when the work order changes, and
 * OnCancel replaces it. OnSubmit checks the form and specifications, asks the pipeline service for
 * permission, and creates the task. It then creates each queued message under the new task's id
 * and either stays open, closes the dialog, or navigates to the new task.
 */
using AutoMapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

using MudBlazor;

using Newtonsoft.Json;

using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest
{
    [Route( "/workrequests/tasks/new" )]
    [Authorize]
    public partial class NewTask : AddModel<WorkOrderTask, WorkOrderTaskInput>
    {
        /// <summary>
        /// Used only to log which field changed in OnValueChanged.
        /// </summary>
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        [Parameter]
        public bool CanDuplicate { get; set; }

        [Parameter]
        public int? ProjectId { get; set; }

        /// <summary>
        /// When set, OnParametersSet writes it into Model and runs the same handling as a user
        /// picking that work order.
        /// </summary>
        [Parameter]
        public int? WorkOrderId { get; set; }

        [Inject]
        private IMapper Mapper { get; set; }

        [Inject]
        private IModelService<WorkOrderTask> WorkOrderTaskService { get; set; }

        [Inject]
        private IModelService<WorkOrderTaskMessage> MessageService { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IWorkRequestPipelineService PipelineService { get; set; }

        [Inject]
        private SessionState SessionState { get; set; }

        [Inject] private ISnackbar Snackbar { get; set; }

        [Inject] private ViewModelService ViewModelService { get; set; }

        [Inject] private IModelService<Data.Models.WorkTaskType> WorkTaskTypeService { get; set; }

        /// <summary>
        /// When null, or when TryClose does not return true, cancel resets the page in place and
        /// submit navigates instead of closing.
        /// </summary>
        private DialogPage _dialogPage;

        /// <summary>
        /// Each entry's Link is copied into Model.LanLinks on submit.
        /// </summary>
        private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
        private FileLinks FileLinks { get; set; }
        private MudForm _form;
        /// <summary>
        /// OnSubmit needs both _valid and _jsonValid to be true before it creates anything.
        /// </summary>
        private bool _jsonValid;
        private List<PELSATRA.Nucleus.Data.ViewModels.MessageViewModel> _messages = new List<Data.ViewModels.MessageViewModel>();

        /// <summary>
        /// Messages are kept here until the task exists, because each one needs the new task's id
        /// as its ItemId.
        /// </summary>
        private List<WorkOrderTaskMessageInput> _messagesInputs = new List<Data.DTOs.WorkOrderTaskMessageInput>();
        private WorkTaskTypeViewModel _taskType;
        private bool _valid;

        public override string CreateButtonText { get; set; } = "Create Task";

        public override void Refresh()
        {
            // The null-conditional call skips validation before the form has rendered.
            _form?.Validate();
        }

        protected override async void OnCancel()
        {
            // With no dialog, the comparison is null != true, so a standalone page falls through
            // to the reset.
            if ( _dialogPage?.TryClose( DialogResult.Ok( Model ) ) != true )
            {
                _fileLinks.Clear();
                _messagesInputs.Clear();
                _messages.Clear();
                await _form.ResetAsync();
                // The new Model has no work order, project or specification values, and they are
                // not reapplied here.
                Model = new WorkOrderTaskInput() { };
                await InvokeAsync( StateHasChanged );
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Blazor runs OnInitialized before OnParametersSet, so the Model exists when the
            // parameters are copied into it.
            Model = new WorkOrderTaskInput();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if ( WorkOrderId != null )
            {
                // Inside the null check the `?? 0` never applies; it only converts int? to int.
                Model.WorkOrderId = WorkOrderId ?? 0;
                // The change handler runs only if the form has a WorkOrderId field that implements
                // IGenericFormField<WorkOrderTaskInput>.
                var fd = Fields.FirstOrDefault( field => field.Property.Name == nameof( Model.WorkOrderId ) );
                if ( fd != null )
                {
                    var ff = fd as IGenericFormField<WorkOrderTaskInput>;
                    if ( ff != null )
                    {
                        OnValueChanged( this, ff );
                    }
                }
            }

            if ( ProjectId.HasValue )
            {
                // Without a ProjectId parameter, Model keeps whatever ProjectId it already had.
                Model.ProjectId = ProjectId.Value;
            }
        }

        protected async void OnSubmit( bool duplicate = false )
        {
            if ( _valid && _jsonValid )
            {
                // The permission check runs before any write, so a refusal creates neither the
                // task nor its messages.
                if ( await PipelineService.CanAddTask( Model.WorkOrderId ) )
                {
                    // AddLink runs on the component before _fileLinks is read into LanLinks.
                    FileLinks.AddLink();
                    Model.LanLinks = _fileLinks.Select( l => l.Link ).ToList();
                    var response = await WorkOrderTaskService.Create<WorkOrderTaskInput, WorkOrderTaskViewModel>( new ModelRequest<WorkOrderTaskInput>
                                                                                                                  {
                                                                                                                      Value = Model
                                                                                                                  } );
                    if ( response.Succeeded && ( response.Result != null ) )
                    {
						var data = response.Result;
						// Every queued message is stamped with the created task's id before any
						// message is sent.
						_messagesInputs.ForEach( m => m.ItemId = data.Id );
                        var allSaved = true;
                        foreach ( var item in _messagesInputs )
                        {
                            var r2 = await MessageService.Create<WorkOrderTaskMessageInput, MessageViewModel>( new ModelRequest<WorkOrderTaskMessageInput>
                                                                                                               {
                                                                                                                   Value = item
                                                                                                               } );
                            // A failed message does not stop the loop. It only clears allSaved,
                            // which is passed to ReportCreated.
                            if ( r2?.Result is null )
                                allSaved = false;
                        }

                        ReportCreated( Snackbar, "Task Created", "messages", allSaved );
                        // With duplicate set, the page stays open with the same Model filled in.
                        if ( !duplicate )
                        {
                            // A hosting dialog closes with the Model. Otherwise the browser goes
                            // to the new task's route.
                            if ( _dialogPage?.TryClose( DialogResult.Ok( Model ) ) != true )
                                NavigationManager.NavigateTo( Routes.Task( response.Result.Id ) );
                        }
                    }
                    else
                    {
                        // Server messages are shown one by one, and the generic error appears only
                        // when there are none.
                        if ( response.Messages.Count > 0 )
                        {
                            foreach ( var message in response.Messages )
                            {
                                Snackbar.Add( message, Severity.Error );
                            }
                        }
                        else
                        {
                            Snackbar.Add( "Failed to create Task", Severity.Error );
                        }
                    }
                }
                else
                {
                    Snackbar.Add( $"You are not authorized to create a task for this type of work request", Severity.Error );
                }
            }

            // This check runs on its own, so missing specifications are reported even though
            // nothing was submitted. An invalid form with valid specifications shows no message.
            if ( !_jsonValid )
            {
                Snackbar.Add( "Task Specifications Required", Severity.Error );
            }
        }

        protected override async void OnValueChanged( object sender, IGenericFormField<WorkOrderTaskInput> field )
        {
            _logger.Debug($"Changed : {field.DisplayName}");
            base.OnValueChanged( sender, field );
            if ( field.Property.Name == nameof( Model.WorkOrderId ) )
            {
                // Loads every work order view model and picks the one whose Id matches. The result
                // is null when none matches or the type is not WorkOrderViewModel.
                var responses = await ViewModelService.GetViewModels( typeof( WorkOrder ) );
                var workOrder = responses.FirstOrDefault( x => x.Id == Model.WorkOrderId ) as WorkOrderViewModel;
                // A null or failed response leaves taskTypes empty, so no task type or
                // specification is filled in.
                var taskTypeResponse = await WorkTaskTypeService.Get<WorkTaskTypeViewModel>( new ModelRequest() );
                var taskTypes = Enumerable.Empty<WorkTaskTypeViewModel>();
                if ( taskTypeResponse != null )
                {
                    if (  taskTypeResponse.Succeeded && taskTypeResponse.Result != null )
                    {
                        taskTypes = taskTypeResponse.Result;
                    }
                }

                if ( workOrder != null && taskTypes.Count() > 0 )
                {
                    // The first task type whose WorkRequestTypeId equals the order's
                    // WorkOrderTypeId wins. If none matches, Model is left untouched.
                    _taskType = taskTypes.FirstOrDefault( x => x.WorkRequestTypeId == workOrder.WorkOrderTypeId );
                    if ( _taskType != null )
                    {
                        Model.WorkTaskTypeId = _taskType.Id;
                        var taskTypeSpec = JsonConvert.DeserializeObject<Dictionary<string, object>>(_taskType?.AdditionalData ?? String.Empty);
                        var workOrderSpec = JsonConvert.DeserializeObject<Dictionary<string, object>>( workOrder.AdditionalData ?? String.Empty );

                        // If either JSON object fails to parse to a dictionary, the merge is
                        // skipped and Model.AdditionalData keeps its previous value.
                        if ( taskTypeSpec != null && workOrderSpec != null) 
                        {
                            // The task type's keys set the shape, and the work order supplies
                            // values for matching keys. For example, task type {"A":null,"B":1}
                            // with work order {"A":5,"C":2} gives {"A":5,"B":1}.
                            foreach ( string key in taskTypeSpec.Keys )
                            {
                                if ( workOrderSpec.ContainsKey( key ) ) taskTypeSpec[key] = workOrderSpec[key];
                            }
                            Model.AdditionalData = JsonConvert.SerializeObject( taskTypeSpec );
                        }

                        await InvokeAsync( StateHasChanged );
                    }
                }
            }
        }

        /// <summary>
        /// Maps the input into a queued WorkOrderTaskMessageInput and rebuilds the displayed list,
        /// which is only sent when the task is submitted.
        /// </summary>
        private void AddMessage( MessageInput input )
        {
            try
            {
                Console.WriteLine( "Adding message" );

                var msg = Mapper.Map<WorkOrderTaskMessageInput>( input );
                _messagesInputs.Add( msg );
                
                // The display list is rebuilt from every queued input on each add. Each entry gets
                // the current user's name and the current UTC time, so earlier entries' times move
                // forward too.
                _messages = _messagesInputs.Select( m => new MessageViewModel
                                                         {
                                                             Content = m.Content,
                                                             OwnerId = m.OwnerId,
                                                             OwnerFirstName = SessionState.CurrentUser?.FirstName ?? "",
                                                             OwnerLastName = SessionState.CurrentUser?.LastName ?? "",
                                                             CreatedOn = DateTime.UtcNow
                                                         } )
                                           .ToList();

                                        Console.WriteLine( $"Message Count: {_messages.Count()}" );
                StateHasChanged();
            }
            catch ( Exception ex )
            {
                // Errors are only written to the console. If the mapping throws, both lists stay
                // unchanged.
                Console.WriteLine( ex.Message );
            }
        }
    }
}
