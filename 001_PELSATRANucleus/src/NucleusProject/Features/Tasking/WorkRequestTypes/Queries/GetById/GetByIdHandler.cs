/*
 * Looks up one work request type by the query id through the tasking type service's generic
 * GetType and maps it to a view model. Any exception from the lookup or the mapping is caught and
 * returned as a failure response instead of propagating.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypes.Queries;

internal class GetByIdHandler :
  GetByIdQueryHandler<WorkRequestType, WorkRequestTypeViewModel>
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

  public override async Task<IServiceResponse<WorkRequestTypeViewModel>> Handle(
    GetByIdQuery<WorkRequestTypeViewModel> request,
    CancellationToken cancellationToken)
  {
    try
    {
      // The type argument selects the work request type entity for the generic lookup.
      var requestType = await _taskingTypeService.GetType<WorkRequestType>(request.Id);
      return ServiceResponse<WorkRequestTypeViewModel>
        .Success(_mapper.Map<WorkRequestTypeViewModel>(requestType));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypeViewModel>.Failure(e);
    }
  }
}
