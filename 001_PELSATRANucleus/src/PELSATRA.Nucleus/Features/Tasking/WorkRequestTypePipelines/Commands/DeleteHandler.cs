/*
 * Deletes a work request type pipeline by id through the tasking type service. The pipeline is
 * looked up first. A missing id yields a NotFound response, and an existing pipeline is deleted.
 * The view model sent back is mapped from the copy fetched before the delete. Any exception
 * becomes a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using MediatR;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypePipelines.Commands;

class DeleteHandler : DeleteCommandHandler<WorkRequestTypePipeline, WorkRequestTypePipelineViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;

    public DeleteHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IZipper zipper,
        ITaskingTypeService taskingTypeService,        
        IHttpContextAccessor accessor,
        IApplicationDbContext context) : base(
            unitOfWork,
            mapper,
            zipper,
            accessor,
            context)
    {
        _taskingTypeService = taskingTypeService;
    }

    public override async Task<IServiceResponse<WorkRequestTypePipelineViewModel>> Handle(DeleteCommand<WorkRequestTypePipelineViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            // This lookup serves two purposes: it tells a missing pipeline from an existing one,
            // and it supplies the data for the response.
            var pipeline = await _taskingTypeService.GetRequestTypePipeline(request.Id);
            if (pipeline == null)
            {
                // A missing pipeline returns NotFound and calls no delete.
                return ServiceResponse<WorkRequestTypePipelineViewModel>.NotFound<WorkRequestTypePipeline>();
            }
            // The delete uses the id of the fetched pipeline, which is the same one the request
            // asked for.
            await _taskingTypeService.DeleteRequestTypePipeline(pipeline.Id);
           
            // The mapping reads the object fetched earlier, so the response still shows the
            // pipeline's data after the delete.
            return ServiceResponse<WorkRequestTypePipelineViewModel>.Success(_mapper.Map<WorkRequestTypePipelineViewModel>(pipeline));
       
        }
        catch(Exception ex)
        {
            return ServiceResponse<WorkRequestTypePipelineViewModel>.Failure(ex);
        }
    }
}
