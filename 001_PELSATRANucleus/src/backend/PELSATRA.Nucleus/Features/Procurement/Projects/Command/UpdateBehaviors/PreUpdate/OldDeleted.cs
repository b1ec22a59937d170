/*
 * Validates a request that marks a project deleted and does nothing when IsDeleted is not true.
 * The checks run in order. The status must stay unchanged, and the stored status must be Open or
 * OnHold. No order, shipment or timesheet record may reference the project. The caller must be its
 * owner, project manager or engineering lead. Each failed check throws, which stops the update.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Command.UpdateBehaviors.PreUpdate;

class OldDeleted : UpdatePreProcessor<Project, Project, Project>
{
    public OldDeleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Project request, Project oldItem, User currentUser)
    {
        // Comparing with true also handles a nullable flag, since null and false both skip every
        // check.
        if (request.IsDeleted == true)
        {
            // Deletion cannot be combined with a status change; for example, Open to OnHold in the
            // same request throws.
            if (request.StatusId != oldItem.StatusId)
            {
                throw new StatusChangeException<ProjectStatus>(oldItem.StatusId, request.StatusId);
            }    
            
            if (oldItem.StatusId != ProjectStatus.Open && oldItem.StatusId != ProjectStatus.OnHold)
            {
                throw new StatusChangeException<ProjectStatus>(oldItem.StatusId, request.StatusId);
            }

            //If any orders are tied to the project, throw a HasRelationshipsException
            Order? order = await _unitOfWork.Repository<Order>().Entities.FirstOrDefaultAsync(e => e.ProjectId == request.Id);

            //If any shipments are tied to the project, throw a HasRelationshipsException
            Shipment? shipment = await _unitOfWork.Repository<Shipment>().Entities.FirstOrDefaultAsync(e => e.ProjectId == request.Id);

            bool hasOrders = order != null;
            bool hasShipments = shipment != null;
            // Timesheet records reach the project only through their Task, so the query includes
            // Task and filters on Task.ProjectId.
            bool hasRecords = await _unitOfWork.Repository<TimesheetRecord>().Entities.Include(e => e.Task).FirstOrDefaultAsync(e => e.Task.ProjectId == request.Id) != null;
            // A single dependent row of any kind blocks deletion. Each query only tests for
            // existence and fetches at most one row.
            if (hasOrders || hasShipments || hasRecords)
            {
                throw new HasRelationshipsException();
            }

            //Only owner, PM, or EL can perform a hard delete
            if (!user.IsSameUserId(oldItem.OwnerId, currentUser.Id) && !user.IsSameUserId(oldItem.ProjectManagerId, currentUser.Id) && !user.IsSameUserId(oldItem.EngineeringLeadId, currentUser.Id))
            {
                throw new Exception("Only the owner, project manager, or engineering lead can delete a project");
            }

        }
    }
}
