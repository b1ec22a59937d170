/*
 * Restricts updates that toggle an order's archived flag: such an update must leave the status
 * unchanged and requires the scheduling-approval permission. Requests that mark the order deleted
 * skip this rule entirely.
 */
using PELSATRA.Nucleus.Authorization;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class OldArchived : UpdatePreProcessor<Order, Order, Order>
{
    public OldArchived(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, Order request) {
        if (!user.HasPermission(Permissions.CanApproveScheduling))
            throw new PermissionsException(Permissions.CanApproveScheduling);

        return ValueTask.CompletedTask;
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Order request, Order oldItem, User currentUser) {
        if (request.IsDeleted == true)
            return;
        // The rule applies only when the archived flag differs between the stored order and the
        // request; a request that keeps the flag as stored passes through whatever its status.
        if (oldItem.IsArchived != request.IsArchived) {
            if (request.StatusId != oldItem.StatusId)
                throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
            await CheckPermissions(user, request);
        }
    }
}
