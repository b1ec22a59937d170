/*
 * Fetches one work request type pipeline by the query's id from the tasking type service and maps
 * it to a view model with the injected AutoMapper instance. Exceptions from the lookup or the
 * mapping become a failure response.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypePipelines.Queries;

internal class GetByIdHandler :
  GetByIdQueryHandler<WorkRequestTypePipeline, WorkRequestTypePipelineViewModel>
{
  private readonly ITaskingTypeService _taskingTypeService;

  public GetByIdHandler(
    IUnitOfWork unitOfWork,
    IMapper mapper,
    ITaskingTypeService taskingTypeService) : base(
    unitOfWork,
    mapper)
  {
    _taskingTypeService = taskingTypeService;
  }

  public override async Task<IServiceResponse<WorkRequestTypePipelineViewModel>> Handle(
    GetByIdQuery<WorkRequestTypePipelineViewModel> request,
    CancellationToken cancellationToken)
  {
    try
    {
      // The id comes straight from the query, and what comes back for an unknown id is up to the
      // service.
      var type = await _taskingTypeService.GetRequestTypePipeline(request.Id);
      return ServiceResponse<WorkRequestTypePipelineViewModel>
        .Success(_mapper.Map<WorkRequestTypePipelineViewModel>(type));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypePipelineViewModel>.Failure(e);
    }
  }
}
