/*
 * Sends a status-update email when a timesheet update event is handled, and builds the system
 * message recorded for it. Handle loads the owner through the user service and always addresses
 * the owner. For new status 30 or 50 it also adds active approvers found in the authorization
 * database: it follows the owner's tenant link to its parent tenant and picks users with the
 * TimesheetApprover role linked there. UserIsActive checks each address. The subject shows the old
 * item's pay period in Eastern time, and both statuses are sent as names.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Notifications
{
    internal class TimesheetUpdateEventHandler : BaseUpdateEventHandler<Timesheet, TimesheetMessage>
    {
        private readonly IAuthorizeDbContext _authContext;
        private readonly IEmailService _emailService;
        private readonly IUserService _userService;

        public TimesheetUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, IEmailService emailService, IUserService userService, IAuthorizeDbContext authContext) : base(accessor, unitOfWork)
        {
            _emailService = emailService;
            _userService = userService;
            _authContext = authContext;
        }

        /// <summary>
        /// ItemId is taken from the new item, and Content from the inherited UpdatedMessage.
        /// </summary>
        public override TimesheetMessage CreateSystemMessage(UpdateEvent<Timesheet> notification)
        {
            var systemMessage = new TimesheetMessage()
            {
                ItemId = notification.NewItem.Id,
                Content = UpdatedMessage()
            };

            if (notification.NewItem != null)
            {
                systemMessage.ItemId = notification.NewItem.Id;
            }

            return systemMessage;
        }

        public override async System.Threading.Tasks.Task Handle(UpdateEvent<Timesheet> notification, CancellationToken cancellationToken)
        {
            // The owner is looked up by NewItem.OwnerId. Their Email seeds the recipient list, so
            // the owner is addressed on every status change.
            var ownerResponse = await _userService.Get<User>(new ModelRequest<int>() { Value = notification.NewItem.OwnerId });
            var owner = ownerResponse.Result;
            var toAddresses = new List<string> { owner.Email };

            if (notification.NewItem.StatusId == 30 || notification.NewItem.StatusId == 50)
            {
                // Uses the first data-access row for the owner's email. If there is none, or its
                // tenant is not found, only the owner is emailed.
                var dataAccess = await _authContext.DataAccess.AsNoTracking().FirstOrDefaultAsync(da => da.UserEmail == owner.Email);

                if (dataAccess != null)
                {
                    var tenant = await _authContext.Tenants.AsNoTracking().FirstOrDefaultAsync(t => t.TenantItemId == dataAccess.LinkedTenantId);

                    if (tenant != null)
                    {
                        // Approvers are matched at the top tenant: tenant 7 with parent 3 uses 3,
                        // and tenant 7 with no parent uses 7.
                        var parentTenantId = tenant.ParentItemId ?? tenant.TenantItemId;

                        var userToRolesList = await _authContext.UserToRoles.AsNoTracking().ToListAsync();

                        // Both tables are loaded in full and joined in memory by email. The join
                        // keeps rows linked to that tenant whose role is TimesheetApprover.
                        var emails = (await _authContext.DataAccess.AsNoTracking().ToListAsync())
                           .Join(userToRolesList,
                           da => da.UserEmail,
                           u2r => u2r.UserEmail,
                           (da, u2r) => new
                           {
                               da,
                               u2r
                           })
                           .Where(a => (a.da.LinkedTenantId == parentTenantId) && a.u2r.RoleName == "TimesheetApprover")
                           .Select(a => a.da.UserEmail);

                        // Without this, a user with several matching join rows would be listed,
                        // and checked, more than once.
                        emails = emails.Distinct();

                        var filteredEmails = new List<string>();

                        // Awaits one user-service call per address, in sequence, and drops
                        // inactive addresses.
                        foreach (string e in emails)
                        {
                            if (await UserIsActive(e))
                            {
                                filteredEmails.Add(e);
                            }
                        }

                        toAddresses.AddRange(filteredEmails);
                    }
                }
            }

            // Attaches the loaded owner to the timesheet sent as the email's Value.
            notification.NewItem.Owner = owner;

            var easternZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

            // The dates come from OldItem and are treated as UTC. The subject shows them as
            // MM/dd/yy.
            var payperiodstart = TimeZoneInfo.ConvertTimeFromUtc(notification.OldItem.PayPeriodStartDate, easternZone);
            var payperiodend = TimeZoneInfo.ConvertTimeFromUtc(notification.OldItem.PayPeriodEndDate, easternZone);

            await _emailService.StatusUpdate(new EmailStatusRequest<Timesheet>
            {
                NextStatus = BaseStatus<TimesheetStatus>.StatusIdToName(notification.NewItem.StatusId),
                PreviousStatus = BaseStatus<TimesheetStatus>.StatusIdToName(notification.OldItem.StatusId),
                Subject = $"{nameof(Timesheet)} for {owner.LastName}, {owner.FirstName} for pay cycle ({payperiodstart:MM/dd/yy}-{payperiodend:MM/dd/yy}) has been updated",
                ToAddresses = toAddresses,
                Value = notification.NewItem
            });
        }

        private async ValueTask<bool> UserIsActive(string email)
        {
            var response = await _userService.OldGetOrCreateUser(new ModelRequest<string>() { Value = email });

            if (response != null && response.Succeeded)
            {
                var user = response.Result;
                // A user counts as active when StatusId equals 10 and IsDisabled is false. A
                // missing or failed response counts as inactive.
                return user.StatusId.Equals(10) && !(bool)user.IsDisabled;
            }
            else
            {
                return false;
            }
        }
    }
}
