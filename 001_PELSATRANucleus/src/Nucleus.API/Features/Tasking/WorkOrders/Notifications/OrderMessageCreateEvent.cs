/*
 * When a message is added to an order, emails the order's purchaser (if set) and owner, leaving
 * out the message's author. It also attaches the loaded order and its owner to the message before
 * building the email.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using UserService = PELSATRA.Nucleus.Services.ModelService.UserService.UserService;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Nucleus.Services.TaskingTypeService;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Notifications
{
    class OrderMessageCreateEventHandler : INotificationHandler<CreateEvent<OrderMessage>>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IEmailService _emailService;
        private readonly IUserService _userService;
        private readonly IAuthorizeDbContext _authContext;
        protected readonly IHttpContextAccessor _accessor;
        protected readonly IUnitOfWork _unitOfWork;
        public OrderMessageCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork,
            ITaskingTypeService taskingTypeService, IAuthorizeDbContext authContext, IUserService userService, IEmailService emailService)
        {
            _authContext = authContext;
            _userService = userService;
            _emailService = emailService;
            _accessor = accessor;
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(CreateEvent<OrderMessage> notification, CancellationToken cancellationToken)
        {
            var toAddresses = new List<string>();
            // The message's ItemId is used as the order id, and the loaded order, or null, is
            // stored on the message so the email request carries it.
            Order? order = await _unitOfWork.Repository<Order>().GetById(notification.Item.ItemId);
            notification.Item.Item = order;
            if (order is not null)
            {
                // The purchaser is optional and is added only when its id is set.
                if (order.PurchaserId.HasValue)
                {
                    User? purchaser = await _unitOfWork.Repository<User>().GetById(order.PurchaserId.Value);
                    toAddresses.Add(purchaser.Email);
                }

                User? owner = await _unitOfWork.Repository<User>().GetById(order.OwnerId);
                notification.Item.Owner = owner;
                toAddresses.Add(owner.Email);
            }

            // OwnerId here is the message author's id; reading .Value throws
            // InvalidOperationException when it is null.
            User user = await _unitOfWork.Repository<User>().GetById(notification.Item.OwnerId.Value);
            // Removing the author means that if the order owner posts, only the purchaser is
            // emailed; if the purchaser is also the owner, their address appears twice, so one
            // copy survives the Remove.
            toAddresses.Remove(user.Email);
            var em = new EmailUserMessageRequest<Order>(){Item = notification.Item.Item, Owner = user, Content = notification.Item.Content, ToAddresses = toAddresses};
            await _emailService.UserMessageAdded(em);
        }
    }
}
