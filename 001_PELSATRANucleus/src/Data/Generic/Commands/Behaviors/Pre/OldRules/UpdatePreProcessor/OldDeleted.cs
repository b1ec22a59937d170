/*
 * Validates a request that marks an order deleted. The status must stay as stored and be Rejected
 * or NeedsAttention, and only the order's owner may delete it.
 */
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class OldDeleted : UpdatePreProcessor<Order, Order, Order>
{
    public OldDeleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Order request, Order oldItem, User currentUser) {
        if (request.IsDeleted == true) {
            if (request.StatusId != oldItem.StatusId)
                throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);

            // For example, a stored status of Approved throws here even though the request leaves
            // the status unchanged.
            if (oldItem.StatusId is not ((int)OrderStatus.Rejected) and not ((int)OrderStatus.NeedsAttention))
                throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);

            // The ownership check compares the stored OwnerId, not the request's, so a request
            // cannot alter the owner to pass the check.
            if (!user.IsSameUserId(oldItem.OwnerId, currentUser.Id))
                throw new Exception("Only the requestor can delete this order.");
        }
    }
}
