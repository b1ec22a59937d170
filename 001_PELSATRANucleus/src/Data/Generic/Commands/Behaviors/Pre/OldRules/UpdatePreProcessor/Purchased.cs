/*
 * Governs updates to an order whose stored status is Purchased, working on an OrderInput request
 * against the stored Order. A change of status requires the purchase permission, and the target
 * status decides which approval and purchase fields on the request are reset or stamped. An update
 * that keeps the status Purchased is allowed only for the order's owner, and only when it flips
 * the delivered flag or changes nothing else. Unlike the older Order-based rules, this one has no
 * early exit for archive toggles or delete requests.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using AutoMapper;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate;

[UsedImplicitly]
internal class Purchased : UpdatePreProcessor<Order, OrderInput, OrderViewModel>
{
    private readonly IMapper _mapper;

    public Purchased(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, IMapper mapper) : base(accessor, unitOfWork) {
        _mapper = mapper;
    }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, OrderInput request) {
        if (!user.HasPermission(Permissions.CanPurchaseOrder))
            throw new PermissionsException(Permissions.CanPurchaseOrder);

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Orders whose stored status is anything other than Purchased pass through this method
    /// untouched.
    /// </summary>
    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, OrderInput request, Order oldItem, User currentUser) {
        // updating must be old is purchased
        if (oldItem.StatusId == (int)OrderStatus.Purchased) {
            if (oldItem.StatusId != request.StatusId) {

                await CheckPermissions(user, request);

                // The switch writes onto the incoming OrderInput, so whatever fields it clears or
                // stamps are the ones that continue with the update.
                switch (request.StatusId) {
                    case (int)OrderStatus.Invoiced: {
                        break;
                    }
                    case (int)OrderStatus.AwaitingPurchase: {
                        // Stepping back to AwaitingPurchase makes the current user the purchaser
                        // and clears the purchase time.
                        request.PurchaserId = currentUser.Id;
                        request.PurchasedOn = null;
                        break;
                    }
                    case (int)OrderStatus.NeedsAttention: {
                        // NeedsAttention and AwaitingApproval reset approval, purchase, purchasing
                        // type and payment method alike.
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
                    case (int)OrderStatus.Approved: {
                        // Returning to Approved keeps approver and approval time but clears the
                        // purchase details.
                        request.PurchaserId = null;
                        request.PurchasedOn = null;
                        request.PurchasingTypeId = null;
                        request.PaymentMethodId = null;
                        break;
                    }
                    default:
                        // Targets not listed, such as Rejected, throw as an illegal status change.
                        throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
                }
            } else {
                // With the status unchanged, only the stored owner may edit, whatever permissions
                // the user holds.
                if (!user.IsSameUserId(oldItem.OwnerId, currentUser.Id)) {
                    throw new PermissionsException($"Only the requestor can update this {$"Order".ToLower()}");
                }

                // The request is mapped to an Order and compared with the stored one using
                // Order.Equals. If IsDelivered is unchanged and anything else differs, the edit is
                // refused. If IsDelivered flips, the edit passes even when other fields change
                // too, and an identical request passes as well.
                if (oldItem.IsDelivered == request.IsDelivered && !_mapper.Map<Order>(request).Equals(oldItem)) {
                    // you can only edit the is delivered when updating
                    throw new Exception("Order has already been delivered");
                }
            }
        }
    }
}
