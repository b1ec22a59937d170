/*
 * Builds a readable log of what changed when a work order is updated, stores it as a message on
 * that order and emails it out. CreateSystemMessage compares the old and new items one property at
 * a time, but only for names that WorkOrderViewModel marks with SystemMessageAttribute, and
 * formats dates, decimals, the status and the Files and Assignees collections. It returns null
 * when nothing was added after the header. Handle saves that message and mails it to request
 * modifiers who have data access to tenants matching the order's type, leaving out the acting
 * user. It then sends separate assigned and unassigned emails when the assignee list differs.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;
using System.Collections;
using System.Reflection;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Notifications
{
    internal class WorkOrderUpdateEventHandler : BaseUpdateEventHandler<WorkOrder, WorkOrderMessage>
    {
        private readonly ITaskingTypeService _taskingTypeService;
        private readonly IAuthorizeDbContext _authContext;
        private readonly IEmailService _emailService;

        public WorkOrderUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService, IAuthorizeDbContext authorizeDbContext, IEmailService emailService)
            : base(accessor, unitOfWork)
        {
            _taskingTypeService = taskingTypeService;
            _emailService = emailService;
            _authContext = authorizeDbContext;
        }

        public override WorkOrderMessage? CreateSystemMessage(UpdateEvent<WorkOrder> notification)
        {
            // With no HTTP context the claims are null, so the header starts with " has updated"
            // and carries no name.
            var user = _accessor.HttpContext?.User.GetUserClaims();
            var header = (user == null ? "" : $"{user.LastName}, {user.FirstName}") + " has updated this work request.\n";
            var str = header;

            var requestType = notification.NewItem;
            // The method is synchronous, so it blocks on the async service with Result. The
            // statuses are narrowed to the new item's work order type so that status ids can be
            // matched to names for that type.
            var typeStatuses = _taskingTypeService.GetWorkRequestTypeStatuses().AsTask().Result;
            typeStatuses = typeStatuses.Where(x => x.WorkRequestTypeId == requestType.WorkOrderTypeId);

            var requestModel = new WorkOrderViewModel();
            // Names come from the view model but are read from WorkOrder by the same name, so each
            // attributed name must also be a WorkOrder property.
            var attributedModelProperties =
                from prop in requestModel.GetType().GetProperties()
                where
                    prop.CustomAttributes.Any(a => a.AttributeType == typeof(SystemMessageAttribute))
                select prop.Name;

            Type workRequestType = typeof(WorkOrder);

            foreach (var prop in attributedModelProperties)
            {
                PropertyInfo property = workRequestType.GetProperty(prop)!;
                object newValue = property.GetValue(requestType)!;
                object oldValue = property.GetValue(notification.OldItem)!;

                string propertyName = property.Name.Humanize().Titleize();

                // Only properties declared exactly as ICollection<T> count as collections here;
                // any other declared type, such as List<T>, takes the scalar path.
                bool isCollection = property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>);

                // From null to a value writes a "set to" line. From null to null writes nothing.
                // Either way the change-from comparison below is skipped.
                if (oldValue == null)
                {
                    if(newValue != null)
                    {
                        if (property.PropertyType.Equals(typeof(DateTime)) || property.PropertyType.Equals(typeof(DateTime?)))
                        {
                            DateTime? date = newValue as DateTime?;
                            // "d" is the current culture's short date pattern.
                            newValue = date!.Value.ToString("d");
                        }
                        else if (property.PropertyType.Equals(typeof(decimal)) || property.PropertyType.Equals(typeof(decimal?)))
                        {
                            // F2 gives two decimal places, for example 3.5 becomes 3.50.
                            newValue = $"{newValue:F2}";
                        }

                        str += $"{propertyName} was set to {newValue}.\n";
                    }

                    continue;
                }
                
                // Collections other than Files and Assignees reach neither branch and add nothing.
                if (isCollection)
                {
                    // Each link that is in one list but not the other is reported as added or
                    // removed, using the elements' own Equals. A change in order alone writes
                    // nothing.
                    if (property.Name.Equals(nameof(WorkOrder.Files)))
                    {
                        IList? newList = newValue as IList;
                        IList? oldList = oldValue as IList;

                        foreach (var link in newList!)
                        {
                            if (!oldList!.Contains(link))
                            {
                                str += $"Link \"{link}\" was added to {property.Name.Humanize().Titleize()}.\n";
                                continue;
                            }
                        }

                        foreach (var link in oldList!)
                        {
                            if (!newList!.Contains(link))
                            {
                                str += $"Link \"{link}\" was removed from {property.Name.Humanize().Titleize()}.\n";
                                continue;
                            }
                        }

                        continue;
                    }

                    // Assignees are matched by Id, so two distinct User objects with the same Id
                    // count as the same person.
                    if (prop.Equals(nameof(WorkOrder.Assignees)))
                    {
                        var newAssignees = newValue as ICollection<User>;
                        var oldAssignees = oldValue as ICollection<User>;

                        foreach (var assignee in newAssignees!)
                        {
                            if (!oldAssignees!.Any(o => o.Id == assignee.Id))
                            {
                                str += $"Assignee \"{assignee.FullName}\" was added to {property.Name.Humanize().Titleize()}.\n";
                                continue;
                            }
                        }

                        foreach (var assignee in oldAssignees!)
                        {
                            if (!newAssignees!.Any(n => n.Id == assignee.Id))
                            {
                                str += $"Assignee \"{assignee.FullName}\" was removed from {property.Name.Humanize().Titleize()}.\n";
                                continue;
                            }
                        }

                        continue;
                    }
                }
                else if (!Equals(newValue, oldValue))
                {
                    // Reached only for non-collection values that differ under object.Equals,
                    // which compares boxed values by value. A new date that became null is shown
                    // as an empty string.
                    if (property.PropertyType.Equals(typeof(DateTime)) || property.PropertyType.Equals(typeof(DateTime?)))
                    {
                        DateTime? date = oldValue as DateTime?;
                        newValue = (newValue as DateTime?)?.ToString("d") ?? "";
                        oldValue = date!.Value.ToString("d");
                    }
                    else if (property.PropertyType.Equals(typeof(decimal)) || property.PropertyType.Equals(typeof(decimal?)))
                    {
                        newValue = $"{newValue:F2}";
                        oldValue = $"{oldValue:F2}";
                    }
                    else if (prop.Equals(nameof(WorkOrder.StatusId)))
                    {
                        // "StatusId" becomes "Status". Status names come from the type's statuses,
                        // and an id with no match yields an empty string.
                        propertyName = property.Name.Replace("Id", "");

                        string? newStatus = typeStatuses.FirstOrDefault(x => x.StatusId == requestType.StatusId)?.Name ?? "";
                        string? oldStatus = typeStatuses.FirstOrDefault(x => x.StatusId == notification.OldItem.StatusId)?.Name ?? "";

                        newValue = newStatus.Humanize().Titleize();
                        oldValue = oldStatus.Humanize().Titleize();
                    }

                    str += $"{propertyName} has changed from {oldValue} to {newValue}.\n";
                }
            }

            // If nothing was appended, Handle receives null and stores or sends nothing.
            if (str.Equals(header))
            {
                return null;
            }

            return new WorkOrderMessage
            {
                Content = str,
                ItemId = requestType.Id
            };
        }

        public override async Task Handle(UpdateEvent<WorkOrder> notification, CancellationToken cancellationToken)
        {
            WorkOrderMessage? systemMessage = CreateSystemMessage(notification);

            // Used only to convert the UTC due date in the assignment email.
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

            if (systemMessage != null)
            {
                // The message is queued through the unit of work before any email is built.
                await _unitOfWork.Repository<WorkOrderMessage>().Add(systemMessage);

                var toAddresses = new List<string>();
                var requestType = await _taskingTypeService.GetType<WorkRequestType>(notification.NewItem.WorkOrderTypeId);
                var typename = requestType.Name;

                // Tenants are matched by name prefix: a type named X matches tenants named "X" and
                // "X North".
                var tenants = await _authContext.Tenants.AsNoTracking().Where(t => t.Name.StartsWith(typename)).ToListAsync();

                if(tenants != null)
                {
                    // Loaded once, then used inside each tenant's query so that only users holding
                    // the RequestModifier role are kept.
                    var allRequestModifiersEmails = await _authContext.UserToRoles.AsNoTracking()
                                                    .Where(u2r => u2r.RoleName == "RequestModifier")
                                                    .Select(u2r => u2r.UserEmail)
                                                    .Distinct()
                                                    .ToListAsync();

                    var userEmails = new List<string>();
                    foreach (var tenant in tenants)
                    {
                        // Distinct applies within a single tenant's results, so an address linked
                        // to several tenants is added once for each of them.
                        var emails = await _authContext.DataAccess.AsNoTracking().Where(da => da.LinkedTenantId == tenant.TenantItemId)
                                                         .Select(da => da.UserEmail)
                                                         .Where(email => allRequestModifiersEmails.Any(a => a == email))
                                                         .Distinct()
                                                         .ToListAsync();
                        userEmails.AddRange(emails);
                    }

                    toAddresses.AddRange(userEmails);

                    // The Manufacturing type also mails two fixed contact addresses.
                    if(typename.Equals("Manufacturing"))
                        toAddresses.AddRange(new string[] { "manufacturing.contact1@mail.example", "manufacturing.contact2@mail.example" });

                    var currentUser = await _accessor.HttpContext!.User.GetCurrentUserFromUnitOfWork(_unitOfWork);

                    // Removes the acting user's address so they are not mailed about their own
                    // change.
                    if(currentUser != null)
                        toAddresses.Remove(currentUser.Email);

                    EmailWorkOrderRequest emailRequest = new()
                    {
                        Id = notification.NewItem.Id,
                        Name = notification.NewItem.Name,
                        Type = typename.Humanize().ToLower(),
                        Message = systemMessage.Content,
                        ToAddresses = toAddresses
                    };

                    await _emailService.WorkOrderUpdated(emailRequest);
                }

                // SequenceEqual compares the emails in order. Old [a, b] and new [b, a] therefore
                // count as different, and both Except results come out empty.
                var newAssignees = notification.NewItem.Assignees.Select(a => a.Email);
                var oldAssignees = notification.OldItem.Assignees.Select(a => a.Email);

                if (!newAssignees.SequenceEqual(oldAssignees))
                {
                    var unassignedEmails = oldAssignees.Except(newAssignees);

                    // The due date is converted from UTC only when it has a value; otherwise it
                    // stays null.
                    var assignedEmailRequest = new EmailWorkOrderRequest
                    {
                        Id = notification.NewItem.Id,
                        DueDate = notification.NewItem.DueDate.HasValue ? TimeZoneInfo.ConvertTimeFromUtc((DateTime)notification.NewItem.DueDate!, timeZone) : null,
                        Name = notification.NewItem.Name,
                        Type = typename.Humanize().ToLower(),
                        ToAddresses = newAssignees.Except(oldAssignees)
                    };

                    // The unassigned notice carries only the name, the type and the removed
                    // addresses, with no Id or due date.
                    var unassignedEmailRequest = new EmailWorkOrderRequest
                    {
                        Name = notification.NewItem.Name,
                        Type = typename.Humanize().ToLower(),
                        ToAddresses = unassignedEmails
                    };

                    // Both emails are sent whenever the sequences differ, even if one of the
                    // address sets is empty.
                    await _emailService.WorkRequestAssigned(assignedEmailRequest);
                    await _emailService.WorkRequestUnassigned(unassignedEmailRequest);
                }
            }
        }
    }
}
