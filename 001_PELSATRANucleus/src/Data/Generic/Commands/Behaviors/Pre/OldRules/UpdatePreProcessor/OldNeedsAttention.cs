/*
 * Limits updates to an order in NeedsAttention: only its owner may edit it, and the status may
 * either stay the same or move to AwaitingApproval. Requests that toggle the archived flag or mark
 * the order deleted skip this rule.
 */
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class OldNeedsAttention : UpdatePreProcessor<Order, Order, Order>
{
    public OldNeedsAttention(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override ValueTask ShouldUpdate(ClaimsPrincipal user, Order request, Order oldItem, User currentUser) {
        if (oldItem.IsArchived != request.IsArchived || request.IsDeleted == true)
            return ValueTask.CompletedTask;

        if (oldItem.StatusId == (int)OrderStatus.NeedsAttention) {
            // currentUser is null-conditional here, so a missing user reaches IsSameUserId with a
            // null id.
            if (!user.IsSameUserId(oldItem.OwnerId, currentUser?.Id))
                throw new PermissionsException($"Only the requestor can update this {$"Order".ToLower()} when status is {nameof(OrderStatus.NeedsAttention).Humanize()}");


            // For example, NeedsAttention to Approved throws, while NeedsAttention to
            // AwaitingApproval, or an unchanged status, passes.
            if (oldItem.StatusId != request.StatusId && request.StatusId is not ((int)OrderStatus.AwaitingApproval))
                throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
        }

        return ValueTask.CompletedTask;
    }
}
