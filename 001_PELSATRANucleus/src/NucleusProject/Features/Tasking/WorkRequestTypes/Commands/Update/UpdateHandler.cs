/*
 * Updates a work request type after first reconciling each work order of that type with the type's
 * requirement set. For every matching order, UpdateRequirements parses three JSON dictionaries and
 * moves fields the type no longer requires into the deprecated data. It also brings back required
 * fields, then writes both dictionaries and saves, one order at a time. Only after every order has
 * been saved is the type itself upserted.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using Newtonsoft.Json;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypes.Commands;

internal class UpdateHandler :
  UpdateCommandHandler<WorkRequestType, WorkRequestTypeInput, WorkRequestTypeViewModel>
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

  public override async Task<IServiceResponse<WorkRequestTypeViewModel>> Handle(
    UpdateCommand<WorkRequestTypeInput, WorkRequestTypeViewModel> command,
    CancellationToken cancellationToken)
  {
    try
    {
      var entity = _mapper.Map<WorkRequestType>(command.Value);

      // update associated work orders
      var workOrders = await _unitOfWork.Repository<WorkOrder>().GetAll();
      // Orders are matched where WorkOrderTypeId equals the request type id, and the filtering
      // happens after the full repository list has been loaded.
      workOrders = workOrders.Where(req => req.WorkOrderTypeId == entity.Id).ToList();
      foreach (var workOrder in workOrders)
      {
        await UpdateRequirements(workOrder, entity);
      }

      // update request type
      await _taskingTypeService.UpsertType(entity);
      return ServiceResponse<WorkRequestTypeViewModel>.Created<WorkRequestType>(_mapper.Map<WorkRequestTypeViewModel>(entity));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypeViewModel>.Failure(e);
    }
  }

  private async ValueTask UpdateRequirements(
    WorkOrder workOrder,
    WorkRequestType type)
  {
    // Null JSON text becomes an empty string and a null deserialization result becomes an empty
    // dictionary, so each of the three sets can be used without null checks.
    var requirements = JsonConvert.DeserializeObject<Dictionary<string, object>>(type.AdditionalData ?? "") ??
      new Dictionary<string, object>();
    var additionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder.AdditionalData ?? "") ??
      new Dictionary<string, object>();
    var depreciatedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder.DepreciatedData ?? "") ??
      new Dictionary<string, object>();
    // Order matters: this step reads the old additional data, and the next step reads this new
    // deprecated set. Example: requirements {a,b}, order data {a,c} and deprecated {b} give
    // deprecated {c,b} here. The merge then gives additional {a,b}, and removing the required keys
    // leaves deprecated {c}.
    depreciatedData = additionalData
      .ExceptByKey(requirements.Keys)
      .UnionByKey(depreciatedData)
      .ToDictionary(kv => kv.Key, kv => MakeValue(kv.Value));
    additionalData = additionalData
      .UnionByKey(depreciatedData)
      .IntersectByKey(requirements.Keys)
      .UnionByKey(requirements)
      .ToDictionary(kv => kv.Key, kv => MakeValue(kv.Value));
    depreciatedData = depreciatedData
      .ExceptByKey(requirements.Keys)
      .ToDictionary(kv => kv.Key, kv => MakeValue(kv.Value));
    workOrder.AdditionalData = JsonConvert.SerializeObject(additionalData);
    workOrder.DepreciatedData = JsonConvert.SerializeObject(depreciatedData);
    await _unitOfWork.Repository<WorkOrder>().Update(workOrder);
    await _unitOfWork.Save();
  }

  /// <summary>
  /// JSON arrays deserialize as JArray values, and these are stored as an empty string instead.
  /// </summary>
  private object MakeValue(object value)
  {
    return value is JArray
      ? string.Empty
      : value;
  }
}
