/*
 * Applies an update command to a work order task and returns the mapped view model. When the task
 * moves to another work order, it looks up a task type from that order's type and rebuilds the
 * task's requirement data against it. In both paths it then replaces the assignees and raises an
 * update domain event carrying the earlier loaded copy and the tracked entity. It saves through
 * the unit of work and only then refreshes zip files. A missing task, order or task type yields
 * NotFound, and any exception is returned as a Failure response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Update
{
    internal class UpdateHandler : 
        UpdateCommandHandler<WorkOrderTask, WorkOrderTaskInput, WorkOrderTaskViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;

        public UpdateHandler(
            IUnitOfWork unitOfWork, 
            IMapper mapper, 
            IZipper zipper,
            IHttpContextAccessor accessor,
            ITaskingTypeService taskingTypeService,
            IApplicationDbContext context) :
            base(unitOfWork, mapper, zipper, accessor, context)
        {
            _taskingTypeService = taskingTypeService;
        }

        public override async Task<IServiceResponse<WorkOrderTaskViewModel>> Handle(UpdateCommand<WorkOrderTaskInput, WorkOrderTaskViewModel> command, CancellationToken cancellationToken)
        {
            try
            {
                WorkOrderTaskInput request = command.Value;
                // Loaded separately from the tracked instance below, so it is the copy passed as
                // the before-state to the update event.
                WorkOrderTask oldItemRef = await _unitOfWork.Repository<WorkOrderTask>().GetById(request.Id, true);

                // AsTracking makes the later in-place mapping onto this entity part of what Save
                // persists.
                WorkOrderTask? item = _unitOfWork.Repository<WorkOrderTask>().Entities
                    .AsTracking()
                    .FirstOrDefault(x => x.Id == oldItemRef.Id);

                if (oldItemRef != null && item != null)
                {
                    WorkOrderTask oldItem = _mapper.Map<WorkOrderTask>(request);

                    // Task type and requirements are recomputed only when the work order id
                    // changes; otherwise the input is just mapped onto the entity.
                    if (oldItemRef.WorkOrderId != request.WorkOrderId)
                    {
                        WorkOrder? order = await _unitOfWork.Repository<WorkOrder>().GetById(request.WorkOrderId, true);
                        if (order != null)
                        {
                            WorkTaskType? type = null;
                            // An order with type id 0 gets an in-memory "Default" task type
                            // instead of a lookup through the tasking type service.
                            if (order.WorkOrderTypeId == 0)
                            {
                                type = new WorkTaskType()
                                {
                                    Name = "Default",
                                    Department = ""
                                };
                            }
                            else
                            {
                                WorkRequestType requestType = await _taskingTypeService.GetType<WorkRequestType>(order.WorkOrderTypeId);
                                // Takes the first task type linked to the order's request type; if
                                // none matches, the handler returns NotFound for WorkTaskType.
                                type = (await _taskingTypeService.GetTypes<WorkTaskType>()).FirstOrDefault(x => x.WorkRequestTypeId == requestType.Id);
                            }
                            if (type != null)
                            {
                                // Mapping runs before UpdateRequirements, so the requirement merge
                                // reads the task's data after the input has been applied.
                                _mapper.Map(request, item);
                                item = await UpdateRequirements(item, type);
                            }
                            else
                            {
                                return ServiceResponse<WorkOrderTaskViewModel>.NotFound<WorkTaskType>();
                            }
                        }
                        else
                        {
                            return ServiceResponse<WorkOrderTaskViewModel>.NotFound<WorkOrder>();
                        }
                    }
                    else
                    {
                        _mapper.Map(request, item);
                    }

                    // Runs on both branches, so assignees are always replaced from the request's
                    // ids.
                    await UpdateAssignees(item, request);

                    item?.AddDomainEvent(new UpdateEvent<WorkOrderTask>(oldItemRef, item));

                    await _unitOfWork.Save(cancellationToken);
                    // Runs after Save, so it sees the persisted state of the task.
                    UpdateZipFiles(item);

                    return ServiceResponse<WorkOrderTaskViewModel>.Updated<WorkOrderTask>(_mapper.Map<WorkOrderTaskViewModel>(item));
                }

                return ServiceResponse<WorkOrderTaskViewModel>.NotFound<WorkOrderTask>();
            }
            catch(Exception ex)
            {
                return ServiceResponse<WorkOrderTaskViewModel>.Failure(ex);
            }
        }

        /// <summary>
        /// Replaces the whole Assignees collection with the users whose ids appear in AssigneesIds;
        /// ids with no matching user are dropped without error.
        /// </summary>
        private async ValueTask UpdateAssignees(WorkOrderTask? model, WorkOrderTaskInput request)
        {
            List<User> users = await _unitOfWork.Repository<User>().Entities
                .Where(u => request.AssigneesIds.Contains(u.Id))
                .ToListAsync();

            model.Assignees = users;
        }

        /// <summary>
        /// Sets the task's type and rebuilds AdditionalData from the type's keys, moving task keys
        /// the type lacks into DepreciatedData.
        /// </summary>
        private async ValueTask<WorkOrderTask> UpdateRequirements(WorkOrderTask task, WorkTaskType type)
        {
            task.WorkTaskTypeId = type.Id;
            // A null AdditionalData becomes an empty string, which deserializes to null and then
            // falls back to an empty dictionary.
            var taskTypeRequirements = JsonConvert
                .DeserializeObject<Dictionary<string, object>>(type.AdditionalData ?? "") ?? new();
            var taskRequirements = JsonConvert
                .DeserializeObject<Dictionary<string, object>>(task.AdditionalData ?? "") ?? new();
            var missingKeys = JsonConvert
                .DeserializeObject<Dictionary<string, object>>(task.DepreciatedData ?? "") ?? new();

            // Merges the task keys missing from the type with keys already held as deprecated.
            missingKeys = taskRequirements
                .ExceptByKey(taskTypeRequirements.Keys)
                .UnionByKey(missingKeys)
                .ToDictionary(x => x.Key, x => x.Value);

            // Earlier deprecated values are merged back first, so a key the new type needs again
            // regains its stored value before the type's own entries are unioned in.
            taskRequirements = taskRequirements.UnionByKey(missingKeys)
                .IntersectByKey(taskTypeRequirements.Keys)
                .UnionByKey(taskTypeRequirements)
                .ToDictionary(x => x.Key, x => x.Value);

            // Keys now covered by the type are removed, so a key is not kept in both
            // AdditionalData and DepreciatedData.
            missingKeys = missingKeys.ExceptByKey(taskTypeRequirements.Keys)
                .ToDictionary(x => x.Key, x => x.Value);

            task.AdditionalData = JsonConvert.SerializeObject(taskRequirements);
            task.DepreciatedData = JsonConvert.SerializeObject(missingKeys);

            return task;
        }

        /// <summary>
        /// Loads every tag and filters in memory, keeping tags whose name equals one of the
        /// request's tag names under case-sensitive comparison.
        /// </summary>
        private async ValueTask UpdateTags(WorkOrderTask? model, WorkOrderTaskInput request)
        {
            
            List<WorkOrderTaskTag> tags = await _unitOfWork.Repository<WorkOrderTaskTag>().Entities
                .ToListAsync();

            tags = tags.Where(t => request.Tags.Any(rt => rt.Name.Equals(t.Name))).ToList();

            model.Tags = tags;
        }
    }
}
