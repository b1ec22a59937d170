/*
 * Guards an order update that leaves Pending status. When the stored order is Pending and the
 * request asks for a different status, the caller must hold the approve-order permission. The
 * request's approver fields are then set or cleared in place, according to the target status,
 * before the update goes on. Any target other than Denied, NeedsAttention or Approved is rejected
 * with a status-change exception.
 */
using System;
using System.Security.Claims;
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;


namespace PELSATRA.Nucleus.Features.Procurement.Orders.Commands.UpdateBehaviors.PreUpdate
{
    internal class AwaitingApproval : UpdatePreProcessor<Order, OrderInput, OrderViewModel>
    {
        public AwaitingApproval(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, OrderInput request)
        {
            if (!user.HasPermission(Permissions.CanApproveOrder))
            {
                throw new PermissionsException(Permissions.CanApproveOrder);
            }

            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user,
            OrderInput request,
            Order oldItem,
            User currentUser)
        {
            // Runs only for a real move out of Pending. An edit that keeps the order Pending skips
            // both the permission check and the field stamping.
            if (oldItem.StatusId == (int)OrderStatus.Pending && oldItem.StatusId != request.StatusId)
            {
                await CheckPermissions(user, request);
                switch (request.StatusId)
                {
                    case (int)OrderStatus.Denied:
                        request.ApproverId = currentUser.Id;
                        request.ApprovedOn = DateTime.UtcNow;
                        request.PurchasingTypeId = null;
                        break;
                    // Sending the order back for review clears the approver, the approval time and
                    // the purchasing type on the request.
                    case (int)OrderStatus.NeedsAttention:
                        request.ApproverId = null;
                        request.ApprovedOn = null;
                        request.PurchasingTypeId = null;
                        break;
                    // Unlike Denied, approval keeps whatever PurchasingTypeId the request carries.
                    case (int)OrderStatus.Approved:
                        request.ApproverId = currentUser.Id;
                        request.ApprovedOn = DateTime.UtcNow;
                        break;
                    default:
                        throw new StatusChangeException<OrderStatus>(oldItem.StatusId, request.StatusId);
                }
            }
        }
    }
}
