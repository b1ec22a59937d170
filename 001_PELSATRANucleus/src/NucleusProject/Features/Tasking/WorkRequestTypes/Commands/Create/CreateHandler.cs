/*
 * Creates a work request type and a matching work task type in one call. Both ids are computed
 * here from the existing records before each upsert through the tasking type service. The request
 * type is stored first so that its id and name can be copied onto the new task type. The response
 * carries the mapped request type, and any exception becomes a failure response.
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

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypes.Commands;

internal class CreateHandler :
  CreateCommandHandler<WorkRequestType, WorkRequestTypeInput, WorkRequestTypeViewModel>
{
  private readonly ITaskingTypeService _taskingTypeService;
  public CreateHandler(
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

  public override async Task<IServiceResponse<WorkRequestTypeViewModel>> Handle(
    CreateCommand<WorkRequestTypeInput, WorkRequestTypeViewModel> command,
    CancellationToken cancellationToken)
  {
    try
    {
      var requestTypes = await _taskingTypeService.GetTypes<WorkRequestType>();
      requestTypes = requestTypes.OrderBy(t => t.Id);
      var lastRequestType = requestTypes.LastOrDefault();
      // The id is set on the input before mapping so the entity inherits it. It is the highest
      // existing id plus one: ids 1, 2 and 5 give 6, and an empty list gives 1.
      command.Value.Id = lastRequestType is null ? 1 : lastRequestType.Id + 1;
      var entity = _mapper.Map<WorkRequestType>(command.Value);
      await _taskingTypeService.UpsertType(entity);

      var taskTypes = await _taskingTypeService.GetTypes<WorkTaskType>();
      await _taskingTypeService.UpsertType(new WorkTaskType
      {
        Id = taskTypes.Select(t => t.Id).DefaultIfEmpty().Max() + 1,
        Name = entity.Name,
        WorkRequestTypeId = entity.Id
      });

      return ServiceResponse<WorkRequestTypeViewModel>.Created<WorkRequestType>(_mapper.Map<WorkRequestTypeViewModel>(entity));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypeViewModel>.Failure(e);
    }
  }
}
