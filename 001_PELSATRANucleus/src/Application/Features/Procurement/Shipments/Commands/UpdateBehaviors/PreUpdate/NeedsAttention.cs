/*
 * Checks updates to shipments whose stored status is DENIED. Only the stored owner may move such a
 * shipment to SUBMITTED, and any other new status is refused. Keeping the status at DENIED goes
 * through CheckPermissions, which requires CanShipShipment. Shipments in other stored statuses are
 * not checked here.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Commands.UpdateBehaviors.PreUpdate
{
    internal class NeedsAttention : UpdatePreProcessor<Shipment, ShipmentInput, ShipmentViewModel>
    {
        public NeedsAttention(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        /// <summary>
        /// Throws a PermissionsException when the user lacks CanShipShipment, and otherwise
        /// completes at once.
        /// </summary>
        protected override ValueTask CheckPermissions(ClaimsPrincipal user, ShipmentInput request)
        {
            if (user.HasPermission(Permissions.CanShipShipment) == false)
            {
                throw new PermissionsException();
            }

            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, ShipmentInput request, Shipment oldItem, User currentUser)
        {
            if (oldItem.StatusId == (int)SYSTEM_STATUS.DENIED)
            {
                if (oldItem.StatusId != request.StatusId)
                {
                    if (request.StatusId == (int)SYSTEM_STATUS.SUBMITTED)
                    {
                        // The owner comes from the stored item, not the request, so a changed
                        // OwnerId in the request does not change who may resubmit.
                        if (user.IsSameUserId(oldItem.OwnerId, currentUser.Id) == false)
                        {
                            throw new PermissionsException("User doesn't have the correct permissions.");
                        }
                    }
                    else
                    {
                        throw new StatusChangeException<ShipmentStatus>(oldItem.StatusId, request.StatusId);
                    }

                }
                else
                {
                    await CheckPermissions(user, request);
                }
            }
        }
    }
}
