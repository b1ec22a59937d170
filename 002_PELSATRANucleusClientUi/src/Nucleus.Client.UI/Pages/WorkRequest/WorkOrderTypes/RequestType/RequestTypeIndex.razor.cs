/*
 * Blazor page that loads a work request type by the route Id and the task type linked to it,
 * through two injected model services. Loading happens in OnParametersSetAsync, and again whenever
 * the Id changes.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using NLog;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes
{
    [Route("/workrequests/types/{Id:int}")]
    [Authorize]
    public partial class RequestType : ComponentBase
    {
        [Parameter] public int Id { get; set; }

        private int _activePanel;
        private WorkRequestTypeViewModel _workRequestType;
        private WorkTaskTypeViewModel _workTaskType;
        /// <summary>
        /// Holds the Id of the last fetch, so a parameter set with an unchanged Id does not fetch
        /// again.
        /// </summary>
        private int? _loadedId;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; }
        [Inject] private IModelService<WorkTaskType> TaskTypeService { get; set; }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            // Reloads when nothing has loaded yet or the route Id changed, such as going from
            // /workrequests/types/5 to /7 on the same component.
            if (_workRequestType == null || _loadedId != Id)
            {
                _loadedId = Id;
                await GetData();
            }
        }

        private async ValueTask GetData()
        {
            var workOrderTypeWithTasksResponse =
                await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>{ Value = Id});
            // On failure or a null result, the previous _workRequestType stays.
            if (workOrderTypeWithTasksResponse is { Succeeded: true, Result: not null })
            {
                _workRequestType = workOrderTypeWithTasksResponse.Result;
                // Re-renders so the request type can show before the task type call finishes.
                await InvokeAsync(StateHasChanged);
            }
            
            var taskType = await TaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest());
            if (taskType is { Succeeded: true, Result: not null })
            {
                // Picks the first task type whose WorkRequestTypeId equals Id, or null when none
                // match.
                _workTaskType = taskType.Result.FirstOrDefault(t => t.WorkRequestTypeId == Id);
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
