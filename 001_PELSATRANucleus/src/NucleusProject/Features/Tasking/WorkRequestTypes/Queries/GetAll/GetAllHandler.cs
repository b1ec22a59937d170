/*
 * Returns every work request type as view models. The types are loaded through the tasking type
 * service's generic GetTypes and projected with the base handler's AutoMapper configuration. A
 * failure while loading is returned as a failure response.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypes.Queries;

internal class GetAllHandler :
  GetAllQueryHandler<WorkRequestType, WorkRequestTypeViewModel>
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

  public override async Task<IServiceResponse<IEnumerable<WorkRequestTypeViewModel>>> Handle(
    GetAllQuery<WorkRequestTypeViewModel> request,
    CancellationToken cancellationToken)
  {
    try
    {
      // AsQueryable lets ProjectTo run over the loaded list, and the projection is deferred until
      // the result is enumerated.
      return ServiceResponse<IEnumerable<WorkRequestTypeViewModel>>.Success(
        (await _taskingTypeService.GetTypes<WorkRequestType>())
        .AsQueryable()
        .ProjectTo<WorkRequestTypeViewModel>(_mapper.ConfigurationProvider));
    }
    catch (Exception e)
    {
      return ServiceResponse<IEnumerable<WorkRequestTypeViewModel>>.Failure(e);
    }
  }
}
