/*
 * Creates a batch request through the generic create handler and, when its work request type does
 * not require an approver, also creates one child work order for each entry in the input's
 * Requests list. Before delegating to the base handler it sets the input's status to 1 and its
 * assignees to the type's default reviewer. Each child starts as a mapped copy of the batch input
 * and then takes per-entry values, the stored batch's project and id, and the current user as
 * owner. All children are saved with one Save call, and the batch is then reloaded with its
 * Children and returned as a Created response. For types that require an approver, the base
 * response is returned unchanged.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using System.Security.Claims;
namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Commands.Create
{
    using Services.TaskingTypeService;

    class CreateBatchRequest :
        CreateCommandHandler<BatchRequest, BatchRequestInput, BatchRequestUpdateViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;
        public CreateBatchRequest(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper,
            IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context)
            : base(unitOfWork, mapper, zipper, accessor, context)
        {
            _taskingTypeService = taskingTypeService;
        }

        public override async Task<IServiceResponse<BatchRequestUpdateViewModel>> Handle(
            CreateCommand<BatchRequestInput, BatchRequestUpdateViewModel> command, CancellationToken cancellationToken)
        {
            BatchRequestInput oRequest = command.Value;
            // The type is fetched first because its default reviewer and approver flag decide both
            // what the base create stores and whether children are made.
            WorkRequestType requestType = await _taskingTypeService.GetType<WorkRequestType>(oRequest.WorkOrderTypeId);
            // Status and assignees are written onto the input before base.Handle, so the stored
            // batch is created with them.
            oRequest.StatusId = 1;
            // Any assignees the caller supplied are replaced by the type's default reviewer.
            oRequest.AssigneesIds = requestType.DefaultReviewer;
            var oCreateItem = await base.Handle(command, cancellationToken);
            if (!requestType.BatchRequiresApprover && oCreateItem.Result is not null)
            {
                var viewModel = oCreateItem.Result;
                // The batch is read back from the repository so that its stored ProjectId and Id
                // can be copied onto each child.
                BatchRequest? item = await _unitOfWork.Repository<BatchRequest>().GetById(viewModel.Id);
                if (item is not null)
                {
                    // Each child needs an owner, so if there is no HTTP user, or no matching user
                    // record, a PermissionsException is thrown before any child is inserted.
                    ClaimsPrincipal? currentUser = _accessor.HttpContext?.User;
                    if (currentUser is null)
                    {
                        throw new PermissionsException("User doesn't have the correct permissions.");
                    }

                    var existingUser = await currentUser.GetCurrentUserFromUnitOfWork(_unitOfWork);
                    if (existingUser is null)
                    {
                        throw new PermissionsException("User doesn't have the correct permissions.");
                    }

                    foreach (RequestInput req in oRequest.Requests)
                    {
                        // Mapping the batch input through WorkOrderInput into WorkOrder copies the
                        // shared fields, and the lines below then override them per entry.
                        var requestToCreate = _mapper.Map<WorkOrderInput>(oRequest);
                        WorkOrder request = _mapper.Map<WorkOrder>(requestToCreate);
                        // This clears any Id carried over by the mapping, so each child is
                        // inserted as a new row.
                        request.Id = 0;
                        request.ProjectId = item.ProjectId;
                        request.Name = req.Name;
                        request.AdditionalData = req.AdditionalData;
                        request.LanLinks = req.LanLinks;
                        // ParentId ties the child to the batch, and the Include(Children) reload
                        // below relies on that link.
                        request.ParentId = item.Id;
                        request.OwnerId = existingUser.Id;

                        request.DueDate = req.DueDate;
                        // Assignees are looked up by id, so ids with no matching user are dropped
                        // and an empty id list leaves the child unassigned.
                        List<User> assignees = await _unitOfWork.Repository<User>().Entities
                            .Where(u => req.AssigneesIds.Contains(u.Id))
                            .ToListAsync();

                        request.Assignees = assignees;
                        await _unitOfWork.Repository<WorkOrder>().Insert(request);
                    }
                    // A single Save after the loop commits every child inserted for this batch.
                    await _unitOfWork.Save(cancellationToken);
                    // The reload is untracked and includes Children, so the returned view model
                    // lists the work orders just created.
                    item = await _unitOfWork.Repository<BatchRequest>().Entities
                        .AsNoTracking()
                        .Include(r => r.Children)
                        .FirstOrDefaultAsync(x => x.Id == viewModel.Id);
                    return ServiceResponse<BatchRequestUpdateViewModel>.Created<BatchRequest>(_mapper.Map<BatchRequestUpdateViewModel>(item));
                }
                // This is reached when the stored batch is not found; no children are created and
                // the Created response is built from the null item.
                return ServiceResponse<BatchRequestUpdateViewModel>.Created<BatchRequest>(_mapper.Map<BatchRequestUpdateViewModel>(item));
            }
            return oCreateItem;
        }
    }
}
