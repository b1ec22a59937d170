/*
 * Guards updates to an order whose stored status is Invoiced; orders in any other status pass
 * through untouched. A status change needs the purchase-order permission and may only go back to
 * Purchased; any other target throws. An edit that keeps the status is limited to the order's
 * owner. If that edit leaves IsDelivered unchanged, it must match the stored order exactly, or it
 * throws.
 */
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using System;
using System.Security.Claims;


namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate
{
    internal class Invoiced : UpdatePreProcessor<Order, OrderInput, OrderViewModel>
    {
        /// <summary>
        /// Used only to turn the request into an Order so it can be compared with the stored one.
        /// </summary>
        private readonly IMapper _mapper;
        public Invoiced(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, IMapper mapper) : base(accessor, unitOfWork)
        {
            _mapper = mapper;
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, OrderInput request)
        {
            if (!user.HasPermission(Permissions.CanPurchaseOrder))
            {
                throw new PermissionsException(Permissions.CanPurchaseOrder);
            }
            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user,
            OrderInput request,
            Order oldItem,
            User currentUser)
        {
            if (oldItem.StatusId == (int)OrderStatus.Invoiced)
            {
                if (oldItem.StatusId != request.StatusId)
                {
                    await CheckPermissions(user, request);
                    if (request.StatusId != (int)OrderStatus.Purchased)
                    {
                        throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
                    }
                }
                else
                {
                    // Same-status edits are checked against the order's owner through
                    // IsSameUserId.
                    if (!user.IsSameUserId(oldItem.OwnerId, currentUser.Id))
                    {
                        throw new PermissionsException($"Only the requestor can update this {nameof(Order).ToLower()}");
                    }

                    // The mapped request is compared with the stored order through Order.Equals.
                    // When the delivery flag is unchanged, any other difference throws. A request
                    // that flips IsDelivered is never compared, so its other changes go through.
                    if (oldItem.IsDelivered == request.IsDelivered && !_mapper.Map<Order>(request).Equals(oldItem))
                    {
                        throw new Exception("Order has already been delivered");
                    }
                }
            }
        }
    }
}
