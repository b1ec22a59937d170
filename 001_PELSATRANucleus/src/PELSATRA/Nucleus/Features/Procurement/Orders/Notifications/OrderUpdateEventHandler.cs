/*
 * Reacts to an order update event. Handle first calls CreateSystemMessage to build an activity
 * line describing what the current user did, and stores it when one is produced. When the status
 * changes, it also clears the order's invoices if the order is leaving an early status. It then
 * emails the owner the old and new status names. Before sending, the owner and supplier are
 * attached to the event's new item, so the email value carries them.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.ModelService.OrderInvoiceService;
using PELSATRA.Nucleus.Services.ModelService.UserService;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Notifications;

internal class OrderUpdateEventHandler : BaseUpdateEventHandler<Order, OrderMessage>
{
    private readonly IEmailService _emailService;
    private readonly IOrderInvoiceService _orderInvoiceService;
    private readonly IUserService _userService;

    public OrderUpdateEventHandler(
        IHttpContextAccessor accessor,
        IUnitOfWork unitOfWork,
        IEmailService emailService,
        IOrderInvoiceService orderInvoiceService,
        IUserService userService)
        : base(accessor, unitOfWork)
    {
        _emailService = emailService;
        _orderInvoiceService = orderInvoiceService;
        _userService = userService;
    }

    public override OrderMessage? CreateSystemMessage(UpdateEvent<Order> notification)
    {
        ClaimsPrincipal? user = _accessor.HttpContext?.User;
        // Builds "LastName, FirstName" from the claims. When there is no HTTP user, the name is
        // empty and the text starts with " has".
        string userName = user?.GetUserClaims() is { } request
            ? $"{request.LastName}, {request.FirstName}"
            : "";
        string messageContent = "";
        // When the status is unchanged, only a delivery-flag change yields a message. It uses the
        // same "delivered" wording whichever way the flag moves. Any other same-status edit
        // returns null, and Handle then stores nothing.
        if (notification.OldItem.StatusId == notification.NewItem.StatusId)
        {
            if (notification.OldItem.IsDelivered != notification.NewItem.IsDelivered)
            {
                messageContent = $"{userName} has marked this order as delivered.";
                return new OrderMessage
                {
                    ItemId = notification.NewItem.Id,
                    Content = messageContent
                };
            }
            else
            {
                return null;
            }
        }

        // The first switch picks the text from the new status. A status not listed leaves the
        // content empty, but a message is still returned.
        switch (notification.NewItem?.StatusId)
        {
            case (int)OrderStatus.Denied:
                messageContent = $"{userName} has denied this order.";
                break;
            case (int)OrderStatus.NeedsAttention:
                messageContent = $"{userName} has marked this order for review.";
                break;
            case (int)OrderStatus.Pending:
                messageContent = $"{userName} has marked this order as awaiting approval.";
                break;
            case (int)OrderStatus.Approved:
                messageContent = $"{userName} has approved this order.";
                break;
            case (int)OrderStatus.CheckedOut:
                messageContent = $"{userName} has checked out this order.";
                break;
            case (int)OrderStatus.Purchased:
                messageContent = $"{userName} has purchased this order.";
                break;
            case (int)OrderStatus.Invoiced:
                messageContent = $"{userName} has invoiced this order.";
                break;
        }

        // The second switch overrides that text for moves out of CheckedOut or Purchased. Going
        // back to Pending reads as reapproval, and going to Approved reads as handing the order to
        // a purchaser. For example, Purchased to Approved replaces "has approved this order." with
        // the purchaser text.
        switch (notification.OldItem.StatusId)
        {
            case (int)OrderStatus.CheckedOut:
                switch (notification.NewItem.StatusId)
                {
                    case (int)OrderStatus.Pending:
                        messageContent = $"{userName} has marked this order for reapproval.";
                        break;
                    case (int)OrderStatus.Approved:
                        messageContent = $"{userName} has marked this order to be purchased by a Northgate purchaser.";
                        break;
                }

                break;
            case (int)OrderStatus.Purchased:
                switch (notification.NewItem.StatusId)
                {
                    case (int)OrderStatus.Pending:
                        messageContent = $"{userName} has marked this order for reapproval.";
                        break;
                    case (int)OrderStatus.Approved:
                        messageContent = $"{userName} has marked this order to be purchased by a Northgate purchaser.";
                        break;
                }

                break;
        }

        return new OrderMessage
        {
            ItemId = notification.NewItem.Id,
            Content = messageContent
        };
    }

    public override async Task Handle(UpdateEvent<Order> notification, CancellationToken cancellationToken)
    {
        OrderMessage? message = CreateSystemMessage(notification);
        if (message != null)
        {
            await _unitOfWork.Repository<OrderMessage>().Add(message);
        }

        // Invoice clearing and the email happen only on a status change; a delivery toggle only
        // adds the message.
        if (notification.OldItem.StatusId != notification.NewItem.StatusId)
        {
            // Leaving Denied, NeedsAttention, Pending or Approved clears the order's invoices.
            // Leaving CheckedOut, Purchased or Invoiced keeps them.
            switch (notification.OldItem.StatusId)
            {
                case (int)OrderStatus.Denied:
                case (int)OrderStatus.NeedsAttention:
                case (int)OrderStatus.Pending:
                case (int)OrderStatus.Approved:
                    await _orderInvoiceService.ClearInvoices(
                        new ModelRequest<int>
                        {
                            Value = notification.NewItem.Id
                        });
                    break;
            }

            // The owner is fetched through the user service. If its Result is null, the email is
            // still requested with an empty recipient list.
            IServiceResponse<User> userResponse = await _userService.Get<User>(
                new ModelRequest<int>
                {
                    Value = notification.NewItem.OwnerId
                });

            Supplier? supplier = await _unitOfWork.Repository<Supplier>().GetById(notification.NewItem.SupplierId,
                asNoTracking: true);
            User? user = userResponse.Result;
            var toAddresses = new List<string>();
            if (user != null)
            {
                toAddresses.Add(user.Email);
            }

            // These navigation properties are set on the event's new item itself, so the email's
            // Value carries the owner and supplier details.
            notification.NewItem.Owner = user;
            notification.NewItem.Supplier = supplier;
            // The subject uses the type name and id, for example "Order number 42 status has been
            // updated". The status names are resolved from the numeric ids.
            await _emailService.StatusUpdate(new EmailStatusRequest<Order>
            {
                ToAddresses = toAddresses,
                PreviousStatus = BaseStatus<OrderStatus>.StatusIdToName(notification.OldItem.StatusId),
                NextStatus = BaseStatus<OrderStatus>.StatusIdToName(notification.NewItem.StatusId),
                Value = notification.NewItem,
                Subject = $"{typeof(Order).Name} number {notification.NewItem.Id} status has been updated"
            });
        }
    }
}
