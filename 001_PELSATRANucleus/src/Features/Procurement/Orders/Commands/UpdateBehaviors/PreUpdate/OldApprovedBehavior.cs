/*
 * Guards moving an order out of Approved status. It works on the Order entity itself as the
 * request type, not on an input model. Changes to the archive flag and deletion requests skip
 * every rule. Otherwise, a move away from Approved needs the purchase-order permission and may
 * only go to CheckedOut. At that point the current user is recorded as purchaser and PurchasedOn
 * is cleared.
 */
using System;
using System.Security.Claims;
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;


namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate
{
    internal class OldApproved : UpdatePreProcessor<Order, Order, Order>
    {
        public OldApproved(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, Order request)
        {
            if (!user.HasPermission(Permissions.CanPurchaseOrder))
            {
                throw new PermissionsException(Permissions.CanPurchaseOrder);
            }
            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user,
            Order request,
            Order oldItem,
            User currentUser)
        {
            // Returning early here means an archive toggle or a deletion skips the status rules,
            // even if StatusId changes in the same request.
            if (oldItem.IsArchived != request.IsArchived || request.IsDeleted is true)
            {
                return;
            }

            if (oldItem.StatusId == (int)OrderStatus.Approved && oldItem.StatusId != request.StatusId)
            {
                await CheckPermissions(user, request);
                if (request.StatusId == (int)OrderStatus.CheckedOut)
                {
                    // Checking out records who took the order, but leaves the purchase time unset.
                    request.PurchaserId = currentUser.Id;
                    request.PurchasedOn = null;
                }
                else
                {
                    throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
                }
            }
        }
    }
}
