/*
 * Guards updates to an order whose stored status is NeedsAttention. Only the owner may touch it,
 * and the one status change allowed is back to Pending; keeping NeedsAttention is also allowed.
 * This class does not override CheckPermissions and never calls it, so ownership is the only
 * access rule applied here.
 */
using System;
using System.Security.Claims;
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate
{
    internal class NeedsAttention : UpdatePreProcessor<Order, OrderInput, OrderViewModel>
    {
        public NeedsAttention(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask ShouldUpdate(ClaimsPrincipal user,
            OrderInput request,
            Order oldItem,
            User currentUser)
        {
            if (oldItem.StatusId == (int)OrderStatus.NeedsAttention)
            {
                // The null-conditional passes a null id to the ownership check when there is no
                // current user, instead of dereferencing it.
                if (!user.IsSameUserId(oldItem.OwnerId, currentUser?.Id))
                {
                    throw new PermissionsException(
                        $"Only the requestor can update this {nameof(Order).ToLower()} when status is " +
                        $"{nameof(OrderStatus.NeedsAttention).Humanize()}");
                }

                // For example, NeedsAttention to Pending passes, and NeedsAttention to
                // NeedsAttention passes, but NeedsAttention to Approved throws.
                if (oldItem.StatusId != request.StatusId &&
                    request.StatusId != (int)OrderStatus.Pending)
                {
                    throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
