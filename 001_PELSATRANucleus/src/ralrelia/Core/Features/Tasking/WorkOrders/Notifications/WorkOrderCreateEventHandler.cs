/*
 * Sends two emails when a work order is created, after the base create handler has run. It looks
 * up the work order's type name and finds tenants whose names start with that name. It then
 * collects the emails of users who have the "RequestModifier" role and data access linked to one
 * of those tenants. Fixed addresses are added for one type and the owner's email is removed, and
 * the resulting list gets a creation email. The order's assignees then get an assignment email.
 * Both requests carry the due date converted from UTC and a humanized, lowercased type name.
 */
using Humanizer;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Notifications;

    internal class WorkOrderCreateEventHandler :
        BaseCreateEventHandler<WorkOrder, WorkOrderMessage>
    {
        private readonly ITaskingTypeService _taskingTypeService;
        private readonly IEmailService       _emailService;
        private readonly IUserService        _userService;
        private readonly IAuthorizeDbContext _authContext;
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public WorkOrderCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService
            ,IAuthorizeDbContext authContext, IUserService userService, IEmailService emailService)
            : base(accessor, unitOfWork)
        {
            _authContext = authContext;
            _userService = userService;
            _taskingTypeService = taskingTypeService;
            _emailService = emailService;
        }

        /// <summary>
        /// The message content comes from CreatedMessage(). ItemId is left at its default when the
        /// notification carries no item.
        /// </summary>
        public override WorkOrderMessage CreateSystemMessage(CreateEvent<WorkOrder> notification)
        {
            var systemMessage = new WorkOrderMessage
            {
                Content = CreatedMessage(),
            };

            if (notification.Item != null) systemMessage.ItemId = notification.Item.Id;
           
            return systemMessage;
        }

        public override async Task Handle(CreateEvent<WorkOrder> notification, CancellationToken cancellationToken)
        {
            // The base handling finishes before any email work starts.
            await base.Handle(notification, cancellationToken);
            // FindSystemTimeZoneById throws if the host does not know this id, which aborts both
            // emails.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

            var toAddresses = new List<string>();
    
            // The name is used twice: as a tenant-name prefix and, humanized, as the email's Type.
            // For example, type "Manufacturing" matches tenants "Manufacturing" and "Manufacturing
            // East".
            var typename = ((await _taskingTypeService.GetType<WorkRequestType>(notification.Item.WorkOrderTypeId)).Name);
            var tenants = await _authContext.Tenants
                    .AsNoTracking()
                    .Where(t => t.Name.StartsWith(typename))
                    .ToListAsync();
            
            if (tenants != null)
            {
                // The role emails are loaded once and then reused as a filter inside each
                // per-tenant query below.
                var allRequestModifiersEmails = await _authContext.UserToRoles.AsNoTracking()
                    .Where(u2r => u2r.RoleName == "RequestModifier")
                    .Select(u2r => u2r.UserEmail)
                    .Distinct()
                    .ToListAsync();

                var userEmails = new List<string>();

                foreach (var tenant in tenants)
                {
                    // Distinct applies within one tenant only, so a user linked to two matched
                    // tenants is added twice.
                    var userDataItemsEmails = await _authContext.DataAccess.AsNoTracking()
                        .Where(da => da.LinkedTenantId == tenant.TenantItemId)
                        .Select(da => da.UserEmail)
                        .Where(email => allRequestModifiersEmails.Any(a => a == email))
                        .Distinct()
                        .ToListAsync();

                    userEmails.AddRange(userDataItemsEmails);
                }

                toAddresses.AddRange(userEmails);

                if (typename.Equals("Manufacturing"))
                {
                    toAddresses.Add("first.contact@manufacturing.example");
                    toAddresses.Add("second.contact@manufacturing.example");
                }

                var owner = await _unitOfWork.Repository<User>()
                    .GetById(notification.Item.OwnerId, true);
                // List.Remove drops only the first exact, case-sensitive match, so a duplicated
                // owner address stays once.
                toAddresses.Remove(owner.Email);

                // A null DueDate stays null; any other value is treated as UTC and shifted to the
                // chosen zone.
                var createRequest = new EmailWorkOrderRequest
                {
                    DueDate = notification.Item.DueDate != null ? (TimeZoneInfo.ConvertTimeFromUtc(((DateTime)notification.Item.DueDate), timeZone)) : null,
                    Name = notification.Item.Name,
                    Type = typename.Humanize().ToLower(),
                    ToAddresses = toAddresses
                };

                //Send email to notify admin that work request is created
                await _emailService.WorkOrderCreated(createRequest, false);
            }

            // This runs whether or not any tenants matched, and an empty assignee list is passed
            // through as is.
            var assignees = notification.Item.Assignees.Select(a => a.Email).ToList();

            var createdAssigneeRequest = new EmailWorkOrderRequest
            {
                Id = notification.Item.Id,
                DueDate = notification.Item.DueDate != null ? (TimeZoneInfo.ConvertTimeFromUtc(((DateTime)notification.Item.DueDate), timeZone)) : null,
                Name = notification.Item.Name,
                Type = typename.Humanize().ToLower(),
                ToAddresses = assignees
            };

            // The same false flag is passed here as in the creation email call.
            await _emailService.WorkRequestAssigned(createdAssigneeRequest, false);
        }
    }
