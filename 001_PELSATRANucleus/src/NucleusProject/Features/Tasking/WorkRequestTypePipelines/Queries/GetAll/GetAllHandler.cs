/*
 * Returns every work request type pipeline as view models. The tasking type service supplies the
 * pipeline entities, which are wrapped as a queryable and projected through the AutoMapper
 * configuration held by the base handler. An exception thrown while fetching is turned into a
 * failure response instead of propagating.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypePipelines.Queries;

internal class GetAllHandler :
  GetAllQueryHandler<WorkRequestTypePipeline, WorkRequestTypePipelineViewModel>
{
  private readonly ITaskingTypeService _taskingTypeService;

  public GetAllHandler(
    IUnitOfWork unitOfWork,
    IMapper mapper,
    ITaskingTypeService taskingTypeService) : base(
    unitOfWork,
    mapper)
  {
    _taskingTypeService = taskingTypeService;
  }

  public override async Task<IServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>> Handle(
    GetAllQuery<WorkRequestTypePipelineViewModel> request,
    CancellationToken cancellationToken)
  {
    try
    {
      // ProjectTo builds a deferred projection, so the mapping itself runs when the caller
      // enumerates the result, after this try block has been left.
      return ServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>.Success(
        (await _taskingTypeService.GetRequestTypePipelines())
        .AsQueryable()
        .ProjectTo<WorkRequestTypePipelineViewModel>(_mapper.ConfigurationProvider));
    }
    catch (Exception e)
    {
      return ServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>.Failure(e);
    }
  }
}
