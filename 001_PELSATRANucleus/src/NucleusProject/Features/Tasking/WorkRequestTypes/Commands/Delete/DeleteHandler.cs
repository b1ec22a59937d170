/*
 * Deletes a work request type after clearing the requirement data it drove on dependent records.
 * Handle looks the type up, rewrites every work order of that type, then takes the first task type
 * linked to it, rewrites that type's tasks and deletes it, and finally deletes the request type
 * itself. Both RemoveRequirements overloads move a record's AdditionalData JSON into its
 * DepreciatedData JSON, empty AdditionalData and save. Any exception becomes a failure response
 * instead of propagating.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using System.Runtime.CompilerServices;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypes.Commands;

internal class DeleteHandler :
  DeleteCommandHandler<WorkRequestType, WorkRequestTypeViewModel>
{
  private readonly ITaskingTypeService _taskingTypeService;

  public DeleteHandler(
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
    DeleteCommand<WorkRequestTypeViewModel> request,
    CancellationToken cancellationToken)
  {
    try
    {
      // A missing type ends the call here with NotFound, before any dependent record is touched.
      var entity = await _taskingTypeService.GetType<WorkRequestType>(request.Id);
      if (entity is null)
      {
        return ServiceResponse<WorkRequestTypeViewModel>.NotFound<WorkRequestType>();
      }

      // remove associated work order requirements
      var workOrders = await _unitOfWork.Repository<WorkOrder>().GetAll();
      // All work orders are loaded and then filtered in memory by type id.
      workOrders = workOrders.Where(order => order.WorkOrderTypeId == entity.Id).ToList();
      foreach (var workOrder in workOrders)
      {
        await RemoveRequirements(workOrder);
      }

      // remove associated task requirements
      var taskTypes = await _taskingTypeService.GetTypes<WorkTaskType>();
      // Only the first task type pointing at this request type is cleaned up and deleted; further
      // matches are left as they are.
      var taskType = taskTypes.FirstOrDefault(t => t.WorkRequestTypeId == entity.Id);
      if (taskType is not null)
      {
        var tasks = await _unitOfWork.Repository<WorkOrderTask>().GetAll();
        tasks = tasks.Where(task => task.WorkTaskTypeId == taskType.Id).ToList();
        foreach (var task in tasks)
        {
          await RemoveRequirements(task);
        }

        // The task type is removed only after its tasks have been rewritten.
        await _taskingTypeService.DeleteType<WorkTaskType>(taskType.Id);
      }

      await _taskingTypeService.DeleteType<WorkRequestType>(request.Id);
      // The response maps the entity fetched at the start, so it still carries the deleted type's
      // values.
      return ServiceResponse<WorkRequestTypeViewModel>.Deleted<WorkRequestType>(_mapper.Map<WorkRequestTypeViewModel>(entity));
    }
    catch (Exception e)
    {
      return ServiceResponse<WorkRequestTypeViewModel>.Failure(e);
    }
  }

  private async ValueTask RemoveRequirements(WorkOrderTask task)
  {
    // A null column is passed as an empty string, and a null deserialization result falls back to
    // an empty dictionary, so both sides of the merge exist.
    var additionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(task.AdditionalData ?? "") ??
      new Dictionary<string, object>();
    var depreciatedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(task.DepreciatedData ?? "") ??
      new Dictionary<string, object>();
    // combine data, don't keep additional data that was previously depreciated
    depreciatedData = additionalData
      .UnionByKey(depreciatedData)
      .ToDictionary(kv => kv.Key, kv => kv.Value);
    additionalData.Clear();
    task.AdditionalData = JsonConvert.SerializeObject(additionalData);
    task.DepreciatedData = JsonConvert.SerializeObject(depreciatedData);
    // Each task is updated and saved on its own, so records saved before a later exception stay
    // changed.
    await _unitOfWork.Repository<WorkOrderTask>().Update(task);
    await _unitOfWork.Save();
  }

  private async ValueTask RemoveRequirements(WorkOrder workOrder)
  {
    var additionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder.AdditionalData ?? "") ??
      new Dictionary<string, object>();
    var depreciatedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrder.DepreciatedData ?? "") ??
      new Dictionary<string, object>();
    // combine data, don't keep additional data that was previously depreciated
    depreciatedData = additionalData
      .UnionByKey(depreciatedData)
      .ToDictionary(kv => kv.Key, kv => kv.Value);
    additionalData.Clear();
    workOrder.AdditionalData = JsonConvert.SerializeObject(additionalData);
    workOrder.DepreciatedData = JsonConvert.SerializeObject(depreciatedData);
    // Setting the type id to 0 detaches the order from the type about to be deleted; tasks keep
    // their own type id.
    workOrder.WorkOrderTypeId = 0;
    await _unitOfWork.Repository<WorkOrder>().Update(workOrder);
    await _unitOfWork.Save();
  }
}
