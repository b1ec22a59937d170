/*
 * Updates a work request type pipeline. The input is mapped to an entity and handed to the tasking
 * type service's upsert. The same entity is mapped back for an Updated response, and exceptions
 * become a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using MediatR;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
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

class UpdateHandler : UpdateCommandHandler<WorkRequestTypePipeline, WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;

    public UpdateHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context) : base(unitOfWork, mapper, zipper, accessor, context)
    {
        _taskingTypeService = taskingTypeService;
    }

    public override async Task<IServiceResponse<WorkRequestTypePipelineViewModel>> Handle(UpdateCommand<WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel> command, CancellationToken cancellationToken)
    {
        try
        {
            // The id comes from the input unchanged, and this handler makes no existence check.
            // What happens to an unknown id depends on the service's upsert.
            var pipelineEntity = _mapper.Map<WorkRequestTypePipeline>(command.Value);
            await _taskingTypeService.UpsertRequestTypePipeline(pipelineEntity);

            // The response reflects the mapped input, not a fresh read from storage.
            return ServiceResponse<WorkRequestTypePipelineViewModel>.Updated<WorkRequestTypePipeline>(_mapper.Map<WorkRequestTypePipelineViewModel>(pipelineEntity));
        }
        catch (Exception ex) 
        { 
            // Mapping and upsert errors both end here as a failure response.
            return ServiceResponse<WorkRequestTypePipelineViewModel>.Failure(ex); 
        }
       
    }
}
