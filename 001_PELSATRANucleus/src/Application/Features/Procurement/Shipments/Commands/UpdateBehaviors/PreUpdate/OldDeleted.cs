/*
 * Checks shipment updates that set IsDeleted to true. Updates that do not set it to true pass
 * without checks. A deletion must keep the stored status, the stored status must be DRAFT or
 * DENIED, and the current user must match the stored owner.
 */
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Commands.UpdateBehaviors.PreUpdate
{
    internal class OldDeleted : UpdatePreProcessor<Shipment, Shipment, Shipment>
    {
        public OldDeleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Shipment request, Shipment oldItem, User currentUser)
        {
            if (request.IsDeleted == true)
            {
                // This runs first, so a deletion that also changes the status fails here whatever
                // the stored status is.
                if (request.StatusId != oldItem.StatusId)
                {
                    throw new StatusChangeException<ShipmentStatus>(oldItem.StatusId, request.StatusId);
                }
                if (oldItem.StatusId != (int)SYSTEM_STATUS.DRAFT && oldItem.StatusId != (int)SYSTEM_STATUS.DENIED)
                {
                    throw new StatusChangeException<ShipmentStatus>(oldItem.StatusId, request.StatusId);
                }
                if (user.IsSameUserId(oldItem.OwnerId, currentUser.Id) == false)
                {
                    // An owner mismatch raises a plain Exception rather than a
                    // PermissionsException.
                    throw new Exception("Only the requestor can delete this shipment.");
                }
            }
        }
    }
}
