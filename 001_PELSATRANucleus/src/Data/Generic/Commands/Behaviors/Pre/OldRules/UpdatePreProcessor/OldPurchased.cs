/*
 * Handles an Order leaving the Purchased status. The user must hold the purchase permission, and
 * the target status decides which approval and purchase fields on the request are cleared or
 * stamped. Requests that toggle the archived flag or mark the order deleted skip this rule, as
 * does any edit that keeps the status Purchased.
 */
using PELSATRA.Nucleus.Authorization;
using AutoMapper;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class OldPurchased : UpdatePreProcessor<Order, Order, Order>
{
    public OldPurchased(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, IMapper mapper) : base(accessor, unitOfWork) { }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, Order request) {
        if (!user.HasPermission(Permissions.CanPurchaseOrder))
            throw new PermissionsException(Permissions.CanPurchaseOrder);

        return ValueTask.CompletedTask;
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Order request, Order oldItem, User currentUser) {
        if (oldItem.IsArchived != request.IsArchived || request.IsDeleted == true)
            return;

        // The permission check and the switch run only when the stored status is Purchased and the
        // request names a different status.
        if (oldItem.StatusId == (int)OrderStatus.Purchased &&
            oldItem.StatusId != request.StatusId) {
            await CheckPermissions(user, request);

            switch (request.StatusId) {
                // Moving on to Invoiced leaves every field as the request supplied it.
                case (int)OrderStatus.Invoiced: {
                    break;
                }
                // Stepping back to AwaitingPurchase makes the current user the purchaser and
                // clears the purchase time.
                case (int)OrderStatus.AwaitingPurchase: {
                    request.PurchaserId = currentUser.Id;
                    request.PurchasedOn = null;
                    break;
                }
                // NeedsAttention and AwaitingApproval both wipe approver, purchaser, purchasing
                // type and payment method, sending the order back through the full approval path.
                case (int)OrderStatus.NeedsAttention: {
                    request.ApproverId = null;
                    request.ApprovedOn = null;
                    request.PurchaserId = null;
                    request.PurchasedOn = null;
                    request.PurchasingTypeId = null;
                    request.PaymentMethodId = null;
                    break;
                }
                case (int)OrderStatus.AwaitingApproval: {
                    request.ApproverId = null;
                    request.ApprovedOn = null;
                    request.PurchaserId = null;
                    request.PurchasedOn = null;
                    request.PurchasingTypeId = null;
                    request.PaymentMethodId = null;
                    break;
                }
                // Returning to Approved keeps the approval but clears all purchase details.
                case (int)OrderStatus.Approved: {
                    request.PurchaserId = null;
                    request.PurchasedOn = null;
                    request.PurchasingTypeId = null;
                    request.PaymentMethodId = null;
                    break;
                }
                // Targets not listed, such as Rejected, throw as an illegal status change.
                default:
                    throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
            }
        }
    }
}
