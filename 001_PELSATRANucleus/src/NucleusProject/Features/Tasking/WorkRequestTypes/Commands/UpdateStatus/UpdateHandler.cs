/*
 * Updates a work request type status. The input is mapped to an entity, upserted through the
 * tasking type service, and the same entity is mapped back to a view model for the response. The
 * reply uses the Created variant rather than a plain success. Exceptions from the mapping or the
 * upsert come back as a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypeStatues.Commands;

internal class UpdateHandler :
  UpdateCommandHandler<WorkRequestTypeStatus, WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel>
{
  private readonly ITaskingTypeService _taskingTypeService;

  public UpdateHandler(
    IUnitOfWork unitOfWork,
    IMapper mapper,
    IZipper zipper,
    IHttpContextAccessor accessor,
    ITaskingTypeService taskingTypeService,
    IApplicationDbContext context) : base(
    unitOfWork,
    mapper,
    zipper,
    accessor,
    context)
  {
    _taskingTypeService = taskingTypeService;
  }

  public override async Task<IServiceResponse<WorkRequestTypeStatusViewModel>> Handle(
    UpdateCommand<WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel> command,
    CancellationToken cancellationToken)
  {
    try
    {
      // The mapped entity is reused for the response, so the reply reflects the input as mapped,
      // not a reread of stored data.
      var entity = _mapper.Map<WorkRequestTypeStatus>(command.Value);
      await _taskingTypeService.UpsertWorkRequestTypeStatuses(entity);
      return ServiceResponse<WorkRequestTypeStatusViewModel>.Created<WorkRequestTypeStatus>(_mapper.Map<WorkRequestTypeStatusViewModel>(entity));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypeStatusViewModel>.Failure(e);
    }
  }
}
