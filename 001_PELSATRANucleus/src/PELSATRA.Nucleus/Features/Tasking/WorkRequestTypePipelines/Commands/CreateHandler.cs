/*
 * Creates a work request type pipeline through the tasking type service. The new id is the highest
 * existing id plus one. The input is mapped to an entity, which is upserted and then mapped to a
 * view model for a Created response. Any exception becomes a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypePipelines.Commands;

internal class CreateHandler : CreateCommandHandler<WorkRequestTypePipeline, WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;

    public CreateHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context) : base(unitOfWork, mapper, zipper, accessor, context)
    {
        _taskingTypeService = taskingTypeService;
    }
    public override async Task<IServiceResponse<WorkRequestTypePipelineViewModel>> Handle(CreateCommand<WorkRequestTypePipelineInput, WorkRequestTypePipelineViewModel> command, CancellationToken cancellationToken)
    {
        try
        {
            //--Get Current Pipelines
            var currentPipelines = await _taskingTypeService.GetRequestTypePipelines();

            //--Order by id then grab lastone and use that to create a unique id for the new pipeline
            currentPipelines = currentPipelines.OrderBy(t=>t.Id);       
            // Ids 1, 3 and 7 give 7 + 1 = 8. With no pipelines the result is 0 + 1 = 1. The id is
            // written into the input before mapping, so the entity carries it.
            command.Value.Id = (currentPipelines.LastOrDefault()?.Id ?? 0) + 1;
            // The mapped entity is what gets stored, and it is also the source of the returned
            // view model.
            var pipelineEntity = _mapper.Map<WorkRequestTypePipeline>(command.Value);
            // Persistence goes through the tasking type service; the base class's unit of work and
            // context are not used here.
            await _taskingTypeService.UpsertRequestTypePipeline(pipelineEntity);

            return ServiceResponse<WorkRequestTypePipelineViewModel>.Created<WorkRequestTypePipeline>(_mapper.Map<WorkRequestTypePipelineViewModel>(pipelineEntity));
        }
        catch (Exception ex)
        {

            // Errors from the lookup, mapping or upsert all end here and do not propagate.
            return ServiceResponse<WorkRequestTypePipelineViewModel>.Failure(ex);
        }

      


    }
}
