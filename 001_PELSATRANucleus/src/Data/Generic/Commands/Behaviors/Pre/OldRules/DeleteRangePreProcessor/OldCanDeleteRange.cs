/*
 * Gates removal of items from an order by the order's status. Removal is allowed only when the
 * order is Purchased or Invoiced and the user holds the purchase permission. Every other status
 * throws, and the item ids are never inspected.
 */
using PELSATRA.Nucleus.Authorization;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.OrderItems.Commands.Behaviors.Pre;

internal class CanDeleteRange : DeleteRangePreProcessor<OrderItem, OrderItemViewModel, Order>
{
    public CanDeleteRange(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, Order order, IEnumerable<int> ids) {
        if (order.StatusId is (int)OrderStatus.Purchased or (int)OrderStatus.Invoiced) {
            if (!user.HasPermission(Permissions.CanPurchaseOrder))
                throw new PermissionsException(Permissions.CanPurchaseOrder);
        } else
            throw new Exception("Cannot remove items in current order status");

        return ValueTask.CompletedTask;
    }
}
