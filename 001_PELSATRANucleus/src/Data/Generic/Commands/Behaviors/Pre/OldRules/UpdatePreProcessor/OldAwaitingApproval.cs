/*
 * Handles an order leaving AwaitingApproval. The user must hold the order-approval permission, and
 * the target status decides how the request's approval fields are rewritten. Requests that toggle
 * the archived flag or mark the order deleted skip this rule.
 */
using PELSATRA.Nucleus.Authorization;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class OldAwaitingApproval : UpdatePreProcessor<Order, Order, Order>
{
    public OldAwaitingApproval(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork) { }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, Order request) {
        if (!user.HasPermission(Permissions.CanApproveOrder))
            throw new PermissionsException(Permissions.CanApproveOrder);

        return ValueTask.CompletedTask;
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Order request, Order oldItem, User currentUser) {
        if (oldItem.IsArchived != request.IsArchived || request.IsDeleted == true)
            return;

        // The check fires only for a real status change out of AwaitingApproval; an edit that
        // keeps the status passes without the permission check.
        if (oldItem.StatusId == (int)OrderStatus.AwaitingApproval &&
            oldItem.StatusId != request.StatusId) {
            await CheckPermissions(user, request);

            switch (request.StatusId) {
                // A rejection records the current user and the UTC time as approver and approval
                // time, and clears the purchasing type.
                case (int)OrderStatus.Rejected: {
                    request.ApproverId = currentUser.Id;
                    request.ApprovedOn = DateTime.UtcNow;
                    request.PurchasingTypeId = null;
                    break;
                }
                // Returning the order for attention clears approver, approval time and purchasing
                // type, so a later approval starts from blank fields.
                case (int)OrderStatus.NeedsAttention: {
                    request.ApproverId = null;
                    request.ApprovedOn = null;
                    request.PurchasingTypeId = null;
                    break;
                }
                // Approval stamps approver and time but leaves the purchasing type as the request
                // supplied it.
                case (int)OrderStatus.Approved: {
                    request.ApproverId = currentUser.Id;
                    request.ApprovedOn = DateTime.UtcNow;
                    break;
                }
                // Any other target, such as a jump from AwaitingApproval straight to Purchased, is
                // rejected as an illegal status change.
                default:
                    throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
            }
        }
    }
}
