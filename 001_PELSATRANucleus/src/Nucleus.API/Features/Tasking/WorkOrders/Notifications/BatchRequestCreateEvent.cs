/*
 * Handles the created event for a batch request by running the base create handling first and then
 * sending two emails. The first, a "work order created" email, goes to users who hold the
 * RequestModifier role and have data access to any tenant whose name starts with the work request
 * type's name. Two fixed reviewers are added for the Manufacturing type, and the batch owner is
 * removed. The second, a "work request assigned" email, goes to the batch's assignees. Both emails
 * convert the due date from UTC to Eastern time and give the type as a humanized, lower-case name.
 */
using Humanizer;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Nucleus.Services.TaskingTypeService;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Notifications
{
    class BatchRequestCreateEventHandler : BaseCreateEventHandler<BatchRequest, WorkOrderMessage>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly ITaskingTypeService _taskingTypeService;
        private readonly IEmailService _emailService;
        private readonly IUserService _userService;
        private readonly IAuthorizeDbContext _authContext;
        public BatchRequestCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork,
            ITaskingTypeService taskingTypeService, IAuthorizeDbContext authContext, IUserService userService, IEmailService emailService)
            : base(accessor, unitOfWork)
        {
            _authContext = authContext;
            _userService = userService;
            _taskingTypeService = taskingTypeService;
            _emailService = emailService;
        }

        /// <summary>
        /// The message carries the standard created text and, when the event has an item, that
        /// item's id; otherwise ItemId keeps its default.
        /// </summary>
        public override WorkOrderMessage CreateSystemMessage(CreateEvent<BatchRequest> notification)
        {
            var message = new WorkOrderMessage();
            message.Content = CreatedMessage();
            if (notification.Item is not null)
            {
                message.ItemId = notification.Item.Id;
            }
            return message;
        }

        public override async Task Handle(CreateEvent<BatchRequest> notification, CancellationToken cancellationToken)
        {
            // Base handling finishes before any email is sent.
            await base.Handle(notification, cancellationToken);

            // FindSystemTimeZoneById throws TimeZoneNotFoundException if the host does not know
            // this id; the zone converts DueDate from UTC for both emails.
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

            var toAddresses = new List<string>();
            WorkRequestType type = await _taskingTypeService.GetType<WorkRequestType>(notification.Item.WorkOrderTypeId);
            var typename = type.Name;

            // Tenants match by name prefix, so a type named "Manufacturing" matches a tenant named
            // "Manufacturing East" as well as an exact match.
            List<TenantBase> tenants = await _authContext.Tenants.AsNoTracking()
                .Where(t => t.Name.StartsWith(typename))
                .ToListAsync();
            if (tenants != null)
            {
                // Role holders' emails are loaded once, deduplicated, and then used to filter each
                // tenant's users.
                List<string> allRequestModifiersEmails = await _authContext.UserToRoles.AsNoTracking()
                    .Where(u2r => u2r.RoleName == "RequestModifier")
                    .Select(u2r => u2r.UserEmail).Distinct()
                    .ToListAsync();
                var userEmails = new List<string>();

                foreach (TenantBase tenant in tenants)
                {
                    // Distinct applies within one tenant only, so a user linked to two matching
                    // tenants is added to userEmails twice.
                    List<string> userdata = await _authContext.DataAccess.AsNoTracking()
                        .Where(da => da.LinkedTenantId == tenant.TenantItemId)
                        .Select(da => da.UserEmail)
                        .Where(email => allRequestModifiersEmails.Any(a => a == email))
                        .Distinct()
                        .ToListAsync();
                    userEmails.AddRange(userdata);
                }
                toAddresses.AddRange(userEmails);

                // The match is exact and case-sensitive, and only then are the two fixed reviewer
                // addresses added.
                if (typename.Equals("Manufacturing"))
                {
                    toAddresses.Add("reviewer.one@manufacturer.example");
                    toAddresses.Add("reviewer.two@manufacturer.example");
                }

                // The owner is removed so the creator is not emailed about their own request;
                // List.Remove drops only the first occurrence of the address.
                User user = await _unitOfWork.Repository<User>().GetById(notification.Item.OwnerId);
                toAddresses.Remove(user.Email);
                await _emailService.WorkOrderCreated(new EmailWorkOrderRequest(){
                    DueDate = notification.Item.DueDate.HasValue ? 
                        TimeZoneInfo.ConvertTimeFromUtc(notification.Item.DueDate.Value, timeZone) : null,
                    Name = notification.Item.Name,
                    Type = typename.Humanize().ToLower(),
                    ToAddresses = toAddresses
                }, true);
            }
            // The assignment email is sent whether or not any tenant matched, it includes the item
            // Id, and the owner is not removed from its recipients.
            var idList = notification.Item.Assignees.Select(a => a.Email).ToList();
            await _emailService.WorkRequestAssigned(new EmailWorkOrderRequest(){Id = notification.Item.Id,
                DueDate = notification.Item.DueDate.HasValue ? 
                    TimeZoneInfo.ConvertTimeFromUtc(notification.Item.DueDate.Value, timeZone) : null,
                Name = notification.Item.Name,
                Type = typename.Humanize().ToLower(),
                ToAddresses = idList
            }, true);
        }
    }
}
