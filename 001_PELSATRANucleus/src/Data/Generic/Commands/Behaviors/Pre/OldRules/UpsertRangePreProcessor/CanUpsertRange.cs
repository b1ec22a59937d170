/*
 * Gates adding or updating items on an order by the order's status. In NeedsAttention only the
 * owner may do it, in Invoiced the user needs the purchase permission, and every other status
 * throws. The items being upserted are never inspected.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.OrderItems.Commands.Behaviors.Pre;

internal class CanUpsertRange : UpsertRangePreProcessor<OrderItem, OrderItemInput, OrderItemViewModel, Order>
{
    public CanUpsertRange(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, Order order,
        IEnumerable<OrderItemInput> upserts) {
        switch (order.StatusId) {
            case (int)OrderStatus.NeedsAttention: {
                // Ownership is a direct id comparison between the stored OwnerId and the current
                // user's id.
                if (order.OwnerId != currentUser.Id)
                    throw new PermissionsException($"Only the requestor can add items to order when status is {nameof(OrderStatus.NeedsAttention).Humanize()}");
                break;
            }
            case (int)OrderStatus.Invoiced: {
                if (!user.HasPermission(Permissions.CanPurchaseOrder))
                    throw new PermissionsException(Permissions.CanPurchaseOrder);
                break;
            }
            // Statuses such as Purchased or Approved land here and reject every upsert with a
            // plain exception.
            default:
                throw new Exception("Cannot upsert items in current order status");
        }

        return ValueTask.CompletedTask;
    }
}
