/*
 * Lets a user manage the custom pipeline of one work request type, made of request-update and
 * status-update behaviors. GetViewModels loads the pipeline and the type's statuses. AddPipeline
 * creates the pipeline. Each add, edit or delete of a behavior changes the in-memory _pipeline and
 * then calls UpdatePipeline, which sends the whole pipeline to the server and adopts the server's
 * copy. A pipeline left with no behaviors is deleted on the server, both after an update and in
 * Dispose. The three delete actions share one message box.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NLog;
using PELSATRA.Nucleus.Client.UI.Shared;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes;

#pragma warning disable CS4014

[Authorize]
public partial class RequestTypePipeline
{
    private bool _isLoading = true;
    private readonly ILogger _logger = LogManager.GetLogger("RequestTypePipeline");
    /// <summary>
    /// Starts empty, so the add methods find no free status until GetViewModels has filled this.
    /// </summary>
    private IEnumerable<WorkRequestTypeStatusViewModel> _statuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
    private MudMessageBox _deleteMessageBox = null!;
    private string _deleteMessageBoxTitle;
    /// <summary>
    /// Null means this request type has no custom pipeline, or it was deleted.
    /// </summary>
    private WorkRequestTypePipelineViewModel? _pipeline;

    [Parameter]
    [SupplyParameterFromQuery]
    public int RequestTypeId { get; set; }

    [Inject]
    private IMapper Mapper { get; set; } = null!;

    [Inject]
    private IModelService<WorkRequestTypePipeline> ModelService { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]  
    private IModelService<WorkRequestTypeStatus> StatusService { get; set; } = null!;

    protected override async Task OnParametersSetAsync() 
    {
        await base.OnParametersSetAsync();

        // Loads only while no pipeline is held, so a type without a pipeline is fetched again on
        // every parameter set.
        if (_pipeline == null) 
        {
            await GetViewModels();          
        }
    }

    private async void AddPipeline() 
    {
        // Only the type id is sent; on success the server's view model becomes the local pipeline.
        var request = new WorkRequestTypePipelineInput
        {
            WorkRequestTypeId = RequestTypeId
        };

        var response = await ModelService.Create<WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel>(new ModelRequest<WorkRequestTypePipelineInput>
        {
            Value = request
        });

        if (response is { Succeeded: true, Result: not null })
        {
            _pipeline = response.Result;

            await InvokeAsync(StateHasChanged);

            Snackbar.Add("Added custom pipeline.", Severity.Success);

            return;
        }

        Snackbar.Add("Failed to add custom pipeline.", Severity.Error);
    }

    private async ValueTask<bool> UpdatePipeline() 
    {
        // Maps the whole current pipeline, including every behavior change made in memory before
        // this call.
        var request = Mapper.Map<WorkRequestTypePipelineInput>(_pipeline);

        var response = await ModelService.Update<WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel>(new ModelRequest<WorkRequestTypePipelineInput>
        {
            Value = request
        });

        if (response is { Succeeded: true, Result: not null })
        {
            _pipeline = response.Result;
            
            // The server's copy is checked here, so removing the last behavior of both kinds also
            // deletes the pipeline. The method still returns true if that delete fails.
            if (!_pipeline.StatusUpdateBehaviors.Any() && !_pipeline.RequestUpdateBehaviors.Any()) 
            {
                var deleted = await ModelService.Delete<WorkRequestTypePipelineInput>(new ModelRequest<int> { Value = _pipeline.Id });

                if (deleted?.Succeeded == true) 
                {
                    _pipeline = null;

                    await InvokeAsync(StateHasChanged);

                    Snackbar.Add("Deleted custom pipeline.", Severity.Success);
                }
            }

            return true;
        }

        return false;
    }

    private async ValueTask AddRequestBehavior() 
    {
        if (_pipeline == null)
        {
            return;
        }
        
        // ExceptBy drops each status that already has a request behavior. The lowest remaining
        // StatusId is used: with statuses 1, 2 and 3 and behaviors on 1 and 3, the new behavior
        // starts at 2.
        var statuses = _statuses
            .ExceptBy(_pipeline.RequestUpdateBehaviors.Select(b => b.CurrentStatusId), status => status.StatusId)
            .OrderBy(s => s.StatusId);

        if (statuses.Any()) 
        {
           var behavior = new RequestUpdateBehaviorViewModel { CurrentStatusId = statuses.First().StatusId };

            _pipeline.RequestUpdateBehaviors.Add(behavior);

            var success = await UpdatePipeline();

            // On failure _pipeline was not replaced, so the behavior is removed from the same list
            // it was added to. This keeps the local state matching the server.
            if (!success) 
            {
                _pipeline.RequestUpdateBehaviors.Remove(behavior);
            }
        }
    }

    private async ValueTask DeleteRequestBehavior(RequestUpdateBehaviorViewModel item) 
    {
        if (_pipeline == null)
        {
            return;
        }

        // Set before showing the box because one box serves every delete prompt.
        _deleteMessageBoxTitle = "Are you sure you want to delete this behavior?";

        var confirmation = await _deleteMessageBox.ShowAsync();

        // Only a null result skips the removal; either non-null answer goes ahead.
        if (confirmation.HasValue) 
        {
            _pipeline.RequestUpdateBehaviors.Remove(item);

            await UpdatePipeline();
        }
    }

    private async ValueTask EditRequestBehavior(RequestUpdateBehaviorViewModel behavior) 
    {
        if (_pipeline == null)
        {
            return;
        }
        
        // The argument is not read. The update sends the whole _pipeline, which holds the behavior
        // as it now stands.
        await UpdatePipeline();
    }

    private async ValueTask AddStatusBehavior() 
    {
        if (_pipeline == null) 
        {
            return;
        }

        // Same selection as for request behaviors, applied to the status behavior list.
        var statuses = _statuses
            .ExceptBy(_pipeline.StatusUpdateBehaviors.Select(b => b.CurrentStatusId), status => status.StatusId)
            .OrderBy(s => s.StatusId);

        if (statuses.Any()) 
        {
            var behavior = new StatusUpdateBehaviorViewModel { CurrentStatusId = statuses.First().StatusId };

            _pipeline.StatusUpdateBehaviors.Add(behavior);

            var success = await UpdatePipeline();

            if (!success) 
            {
                _pipeline.StatusUpdateBehaviors.Remove(behavior);
            }
        }
    }

    private async ValueTask DeleteStatusBehavior(StatusUpdateBehaviorViewModel item) 
    {
        if (_pipeline == null)
        {
            return;
        }

        _deleteMessageBoxTitle = "Are you sure you want to delete this behavior?";

        var confirmation = await _deleteMessageBox.ShowAsync();

        if (confirmation.HasValue) 
        {
            _pipeline.StatusUpdateBehaviors.Remove(item);

            await UpdatePipeline();
        }
    }

    private async ValueTask EditStatusBehavior(StatusUpdateBehaviorViewModel behavior) 
    {
        if (_pipeline == null)
        {
            return;
        }
        
        await UpdatePipeline();
    }

    private async ValueTask DeleteAllBehaviors(string behaviorType) 
    {
        if (_pipeline == null)
        {
            return;
        }

        _deleteMessageBoxTitle = $"Are you sure you want to delete all behaviors?";

        var confirmation = await _deleteMessageBox.ShowAsync();

        if (confirmation.HasValue) 
        {
            // Only "status" and "request" clear a list. Any other value still sends an unchanged
            // update.
            switch (behaviorType)
            {
                case "status":
                    _pipeline.StatusUpdateBehaviors.Clear();
                    break;
                case "request":
                    _pipeline.RequestUpdateBehaviors.Clear();
                    break;
            }

            await UpdatePipeline();
        }
        
        // Redraws even when the prompt was dismissed.
        await InvokeAsync(StateHasChanged);
    }

    private string GetMultiText(List<string> selectedValues)
    {
        // Picks the plural by count: 1 gives "1 status has been selected", 3 gives "3 statuses
        // have been selected".
        return $"{selectedValues.Count} status{(selectedValues.Count > 1 ? "es have" : " has")} been selected";
    }
    
    private async ValueTask GetViewModels()
    {
        _isLoading = true;

        // Redraws first so the loading state shows while both fetches run.
        await InvokeAsync(StateHasChanged);

        var pipelineResponse = await ModelService.Get<WorkRequestTypePipelineViewModel>(new ModelRequest());

        if (pipelineResponse is { Succeeded: true, Result: not null })
        {
            // Every pipeline is fetched and the first one for this type is kept. If the fetch
            // fails, the previous value stays.
            _pipeline = pipelineResponse.Result.FirstOrDefault(p => p.WorkRequestTypeId == RequestTypeId);
        }

        var statusResponse = await StatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());

        if (statusResponse is { Succeeded: true, Result: not null }) 
        {
            // Kept in StatusId order, which the add methods rely on to choose the lowest free
            // status.
            _statuses = statusResponse.Result
                .Where(s => s.WorkRequestTypeId == RequestTypeId)
                .OrderBy(s => s.StatusId);
        }
                
        _isLoading = false;
        
        await InvokeAsync(StateHasChanged);
    }

    public async void Dispose() 
    {
        // An empty pipeline is removed from the server when the component is torn down. No redraw
        // follows.
        if (_pipeline != null && !_pipeline.StatusUpdateBehaviors.Any() && !_pipeline.RequestUpdateBehaviors.Any()) 
        {
            var deleted = await ModelService.Delete<WorkRequestTypePipelineInput>(new ModelRequest<int> { Value = _pipeline.Id });

            if (deleted?.Succeeded == true) 
            {
                _pipeline = null;
            }
        }
    }
}
