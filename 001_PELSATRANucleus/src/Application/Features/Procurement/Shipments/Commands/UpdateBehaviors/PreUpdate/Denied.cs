/*
 * Rejects every update to a shipment whose stored status is DRAFT. A request that changes the
 * status fails with a status-change error, and a request that keeps it fails with a permissions
 * error. Shipments in any other stored status pass this check untouched.
 */
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Commands.UpdateBehaviors.PreUpdate
{
    internal class Denied : UpdatePreProcessor<Shipment, ShipmentInput, ShipmentViewModel>
    {
        public Denied(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask ShouldUpdate(ClaimsPrincipal user, ShipmentInput request, Shipment oldItem, User currentUser)
        {
            if (oldItem.StatusId == (int)SYSTEM_STATUS.DRAFT)
            {
                if (oldItem.StatusId != request.StatusId)
                {
                    // The switch has only a default branch, so every new status other than DRAFT
                    // lands there and throws.
                    switch (request.StatusId)
                    {
                        default:
                            throw new StatusChangeException<ShipmentStatus>(oldItem.StatusId, request.StatusId);

                    }
                }
                else
                {
                    throw new PermissionsException("User doesn't have the correct permissions.");
                }
            }
            return ValueTask.CompletedTask;
        }
    }
}
