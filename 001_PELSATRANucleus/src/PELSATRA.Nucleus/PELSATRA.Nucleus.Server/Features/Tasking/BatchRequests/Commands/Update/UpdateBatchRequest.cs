/*
 * Applies an update command to a batch request and moves it through a status workflow chosen by
 * its stored status, its request type's settings and the caller's permissions. Handle loads the
 * batch twice, as an untracked "before" snapshot and a tracked copy to change, then switches on
 * the stored status. Depending on the case it may call CreateWorkRequests, which inserts one child
 * work order per entry and saves. It then calls UpdateRequest, which maps the input onto the
 * tracked entity, replaces assignees and files, raises an update event, saves and refreshes zip
 * files. Any exception, including the permission failure, is returned as a failure response.
 */
using AutoMapper;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using static PELSATRA.Nucleus.Authorization.Permissions;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Commands.Update
{
    internal class UpdateBatchRequest : UpdateCommandHandler<BatchRequest, BatchRequestInput, BatchRequestUpdateViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService; 

        public UpdateBatchRequest(IUnitOfWork unitOfWork,
                           IMapper mapper,
                           IZipper zipper,
                           IHttpContextAccessor accessor,
                           ITaskingTypeService taskingTypeService,
                           IApplicationDbContext context)
            : base(unitOfWork, mapper, zipper, accessor, context)
        {
            _taskingTypeService = taskingTypeService;
        }

        public override async Task<IServiceResponse<BatchRequestUpdateViewModel>> Handle(UpdateCommand<BatchRequestInput, BatchRequestUpdateViewModel> command, CancellationToken cancellationToken)
        {
            try
            {
                var request = command.Value;

                // The untracked copy keeps the pre-update values for the UpdateEvent. The tracked
                // copy on the next line is the one that is changed and saved.
                var oldItem = _unitOfWork.Repository<BatchRequest>().Entities.AsNoTracking().FirstOrDefault(x => x.Id == request.Id);
                var item = _unitOfWork.Repository<BatchRequest>().Entities.AsTracking().FirstOrDefault(x => x.Id == request.Id);

                if (oldItem == null || item == null)
                {
                    return ServiceResponse<BatchRequestUpdateViewModel>.NotFound<BatchRequest>();
                }


                // The type comes from the stored batch's WorkOrderTypeId, not from the input, so
                // the workflow rules follow what is saved. CreateWorkRequests looks up the type
                // from the input instead.
                var requestType = await _taskingTypeService.GetType<WorkRequestType>(oldItem.WorkOrderTypeId);

                var principal = _accessor.HttpContext?.User;
                var user = await principal.GetCurrentUserFromUnitOfWork(_unitOfWork);
                // Types that don't need the modifier permission let any caller through. Otherwise
                // CanModifyRequest is required, and a missing principal counts as false.
                var hasPermissionToModifyWorkOrder = requestType.NeedsRequestModifierPermission ? principal?.HasPermission(CanModifyRequest) ?? false : true;

                // Switches on the stored status, so the input's StatusId only matters in the first
                // case, where it signals a requested transition.
                switch (item.StatusId)
                {
                    case 1:
                        if (hasPermissionToModifyWorkOrder)
                        {
                            // A differing input status starts the workflow. If an accepter is
                            // needed, the batch goes to 2 and the type's default acceptors become
                            // the assignees. If only an approver is needed, it goes to 3.
                            // Otherwise the work orders are created at once.
                            if (item.StatusId != request.StatusId)
                            {
                                if (requestType.BatchRequiresAccepter)
                                {
                                    item.StatusId = 2;
                                    // Writing into the input matters because UpdateRequest loads
                                    // assignees from request.AssigneesIds.
                                    request.AssigneesIds = requestType.DefaultAcceptors;
                                }
                                else if (requestType.BatchRequiresApprover)
                                {
                                    item.StatusId = 3;
                                }
                                else
                                {
                                    await CreateWorkRequests(request, item, cancellationToken);
                                }
                            }
                            // Runs even when the status is unchanged, so plain edits in status 1
                            // are still saved.
                            return await UpdateRequest(request, item, oldItem, cancellationToken);
                        }
                        // A failed permission check breaks out to the throw after the switch.
                        break;
                    case 2:
                        // Acceptance sets IsAccepted and moves to approval (3) or straight to 10
                        // when the type needs no approver.
                        if (principal?.HasPermission(CanAcceptBatchRequest) ?? false)
                        {
                            item.IsAccepted = true;
                            if (requestType.BatchRequiresApprover)
                            {
                                item.StatusId = 3;
                            }
                            else
                            {
                                item.StatusId = 10;
                            }
                            return await UpdateRequest(request, item, oldItem, cancellationToken);
                        }
                        break;
                    case 3:
                        // Approval is allowed by the CanApproveBatchRequest permission or when the
                        // current user's Id equals the project's ProjectManagerId.
                        if (principal?.HasPermission(CanApproveBatchRequest) == true || item.Project.ProjectManagerId == user?.Id)
                        {
                            item.StatusId = 10;
                            item.IsApproved = true;
                            // The children are created and saved first. UpdateRequest then saves
                            // the batch itself in a second Save.
                            await CreateWorkRequests(request, item, cancellationToken);
                            return await UpdateRequest(request, item, oldItem, cancellationToken);
                        }
                        break;
                    default:
                        if (hasPermissionToModifyWorkOrder)
                        {
                            // Default Modification
                            return await UpdateRequest(request, item, oldItem, cancellationToken);
                        }
                        break;
                }
                // Reached only when the current case's permission check fails. The catch below
                // turns it into a failure response.
                throw new PermissionsException("User doesn't have the correct permissions.", null);

            }
            catch (Exception ex)
            {
                return ServiceResponse<BatchRequestUpdateViewModel>.Failure(ex);
            }
        }

        /// <summary>
        /// Checks the type and the current user first. A missing principal or user throws
        /// PermissionsException, while an unknown type returns NotFound before anything is
        /// inserted.
        /// </summary>
        private async Task<IServiceResponse<BatchRequestUpdateViewModel>> CreateWorkRequests(BatchRequestInput request, BatchRequest item, CancellationToken cancellationToken = default)
        {
            var requestType = await _taskingTypeService.GetType<WorkRequestType>(request.WorkOrderTypeId);
            if (requestType == null)
            {
                return ServiceResponse<BatchRequestUpdateViewModel>.NotFound<WorkRequestType>();
            }
            var principal = _accessor.HttpContext?.User;
            if (principal == null)
            {
                throw new PermissionsException("User doesn't have the correct permissions.", null);
            }
            var existingUser = await principal.GetCurrentUserFromUnitOfWork(_unitOfWork);
            if (existingUser == null)
            {
                throw new PermissionsException("User doesn't have the correct permissions.", null);
            }

            // Builds one work order per entry. For example, three entries give three inserts
            // followed by one Save.
            foreach (var req in request.Requests)
            {
                // Shared fields are mapped from the batch input through WorkOrderInput. The
                // per-entry fields below then overwrite them.
                var workOrderRequest = _mapper.Map<WorkOrderInput>(request);
                var workOrder = _mapper.Map<WorkOrder>(workOrderRequest);
                // Clears any Id carried over from the batch input so each insert becomes a new
                // row.
                workOrder.Id = 0;
                workOrder.Name = req.Name;
                workOrder.AdditionalData = req.AdditionalData;
                workOrder.LanLinks = req.LanLinks;
                // Children start with no files, so the batch's attachments are not copied.
                workOrder.Files = new List<HubFile>();
                // ParentId links the child to the batch. This is what the Include of Children at
                // the reload picks up.
                workOrder.ParentId = item.Id;
                workOrder.ProjectId = item.ProjectId;
                workOrder.OwnerId = existingUser.Id;
                workOrder.DueDate = req.DueDate;
                // Hard set for now
                workOrder.StatusId = 10;

                var assignees = await _unitOfWork.Repository<User>().Entities
                    .Where(u => req.AssigneesIds.Contains(u.Id))
                    .ToListAsync();

                workOrder.Assignees = assignees;
                await _unitOfWork.Repository<WorkOrder>().Insert(workOrder);
            }

            // A single Save persists all inserted work orders together.
            await _unitOfWork.Save(cancellationToken);

            // Reloads the batch untracked with its Children so the response includes the work
            // orders just created.
            var batchRequest = _unitOfWork.Repository<BatchRequest>()
                .Entities
                .AsNoTracking()
                .Include(r => r.Children)
                .FirstOrDefault(x => x.Id == request.Id);


            return ServiceResponse<BatchRequestUpdateViewModel>.Updated(_mapper.Map<BatchRequestUpdateViewModel>(batchRequest));
        }

        private async Task<IServiceResponse<BatchRequestUpdateViewModel>> UpdateRequest(BatchRequestInput request, BatchRequest item, BatchRequest oldItem, CancellationToken cancellationToken = default)
        {
            // Copies the input onto the tracked entity before assignees and files are replaced
            // from the same input.
            _mapper.Map(request, item);

            await UpdateAssignees(item, request);
            await UpdateFiles(item, request);

            // Domain Events
            item?.AddDomainEvent(new UpdateEvent<BatchRequest>(oldItem, item));

            await _unitOfWork.Save(cancellationToken);
            // Runs after Save, so zip handling sees the persisted state.
            UpdateZipFiles(item);
            return ServiceResponse<BatchRequestUpdateViewModel>.Updated(_mapper.Map<BatchRequestUpdateViewModel>(item));
        }

        /// <summary>
        /// Moves every child and all their tasks to the input's ProjectId and sets newChargeNumber
        /// on the timesheet records of those tasks. Nothing is saved here, so the changes persist
        /// only with a later Save on the same unit of work.
        /// </summary>
        private async ValueTask UpdateTimesheetRecords(WorkOrder model, WorkOrderInput request, string newChargeNumber)
        {
            var allTasks = model.Children.SelectMany(c => c.Tasks).ToList();
            foreach (var task in allTasks)
            {
                task.ProjectId = request.ProjectId;
            }

            foreach (var child in model.Children)
            {
                child.ProjectId = request.ProjectId;
            }

            var allTasksIds = allTasks.Select(t => t.Id).ToList();

            var records = await _unitOfWork.Repository<TimesheetRecord>()
                .Entities.Where(r => allTasksIds.Contains(r.TaskId.Value))
                .ToListAsync();

            foreach (var record in records)
            {
                record.ChargeNumber = newChargeNumber;
            }
        }

        /// <summary>
        /// Replaces the assignee list with the users whose ids are in AssigneesIds. Ids with no
        /// matching user are dropped, and an empty list clears all assignees.
        /// </summary>
        private async ValueTask UpdateAssignees(WorkOrder model, WorkOrderInput request)
        {
            var assignees = await _unitOfWork.Repository<User>()
                .Entities
                .Where(u => request.AssigneesIds.Contains(u.Id))
                .ToListAsync();

            model.Assignees = assignees;

        }
        private async ValueTask UpdateFiles(WorkOrder model, WorkOrderInput request)
        {
            // Loads every HubFile row, then keeps in memory only those whose Id appears in
            // request.Files. The result replaces the model's file list.
            var attachmentFiles = await _unitOfWork.Repository<HubFile>()
               .Entities
               .ToListAsync();

            attachmentFiles = attachmentFiles.Where(t => request.Files.Any(rf => rf.Id.Equals(t.Id))).ToList();

            model.Files = attachmentFiles;

        }
    }
}
