/*
 * Turns an update of a BatchRequest into a readable change log and emails it. CreateSystemMessage
 * compares the old and new items property by property, using only the properties flagged with
 * SystemMessageAttribute on BatchRequestViewModel. It writes one line per change under a header
 * naming the acting user. Handle calls it first, and when it returns a message, stores it as a
 * WorkOrderMessage and emails it to request modifiers of matching tenants, adding fixed or owner
 * recipients as the case requires. Assignment and unassignment emails follow when the assignee
 * lists differ.
 */
using System.Collections;
using System.Reflection;
using System.Security.Claims;
using Humanizer;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Notifications;

    /// <summary>
    /// Handles update events for BatchRequest; the base class receives the accessor and unit of
    /// work that appear here as _accessor and _unitOfWork.
    /// </summary>
    internal class BatchRequestUpdateEventHandler :
        BaseUpdateEventHandler<BatchRequest, WorkOrderMessage>
    {
        /// <summary>
        /// Supplies the work request type statuses used to name status changes, and the work
        /// request type whose name picks tenants and labels emails.
        /// </summary>
        private readonly ITaskingTypeService _taskingTypeService;
        private readonly IEmailService       _emailService;
        /// <summary>
        /// Authorization store queried for tenants, role memberships and data access links when
        /// choosing email recipients.
        /// </summary>
        private readonly IAuthorizeDbContext _authContext;
        
        public BatchRequestUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService,
            IAuthorizeDbContext authorizeDbContext, IEmailService emailService) 
            : base(accessor, unitOfWork)
        {
            _taskingTypeService = taskingTypeService;
            _emailService = emailService;
            _authContext = authorizeDbContext;
        }

        /// <summary>
        /// Returns null when no tracked property changed, which tells Handle to store and send
        /// nothing.
        /// </summary>
        public override WorkOrderMessage CreateSystemMessage(UpdateEvent<BatchRequest> notification)
        {
            // The header starts with "Last, First" of the signed-in user, or with nothing when
            // there is no HTTP context; the same text is rebuilt at the end to test whether any
            // change line was appended.
            var userClaims = _accessor.HttpContext?.User.GetUserClaims();
            var systemMessage = $"{(userClaims == null ? "" : userClaims?.LastName + ", " + userClaims?.FirstName)} has updated this Job.\n";

            var newItem = notification.NewItem;

            //Get potential status's for that job type.
            var statuses = _taskingTypeService.GetWorkRequestTypeStatuses().AsTask().Result;
            // Keeps only statuses of this item's work order type, so a StatusId maps to the name
            // used for that type.
            statuses = statuses.Where(x => x.WorkRequestTypeId == newItem.WorkOrderTypeId);

            // Property names come from the view model's attributes but are read from BatchRequest
            // by name, so each flagged property must also exist on BatchRequest under the same
            // name.
            var properties = new BatchRequestViewModel()
                .GetType().GetProperties().Where(p => p.CustomAttributes
                    .Any(a => a.AttributeType == typeof(SystemMessageAttribute)))
                .Select(p => p.Name);
            var type = typeof(BatchRequest);
            foreach (var p in properties)
            {
                var propInfo = type.GetProperty(p);

                // Both values are read through the same PropertyInfo, so OldItem and NewItem must
                // both be BatchRequest instances.
                var newVal = propInfo.GetValue(newItem);
                var oldVal = propInfo.GetValue(notification.OldItem);
                // Turns a property name into a title for the message, for example "DueDate"
                // becomes "Due Date".
                var propName = propInfo.Name.Humanize().Titleize();

                // Only properties declared exactly as ICollection<T> count as collections; a
                // property declared as List<T> or IList<T> falls through to the scalar comparison.
                bool isCollectionObject = propInfo.PropertyType.IsGenericType && 
                                          propInfo.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>);
                
                // A property that was null before yields a "was set to" line if it now has a value
                // and nothing if it is still null; either way the later comparison is skipped.
                if (oldVal == null)
                {
                    if (newVal != null)
                    {
                        if (propInfo.PropertyType.Equals(typeof(DateTime)) || propInfo.PropertyType.Equals(typeof(DateTime?)))
                        {
                            var date = newVal as DateTime?;
                            // Uses the current culture's short date pattern, so the time part is
                            // dropped.
                            newVal = date!.Value.ToString("d");
                        }
                        else if (propInfo.PropertyType.Equals(typeof(decimal)) || propInfo.PropertyType.Equals(typeof(decimal?)))
                        {
                            // Two decimal places, so 12.5 is written as "12.50".
                            newVal = $"{newVal:F2}";
                        }
                        systemMessage += $"{propName} was set to {newVal}.\n";
                    }
                    continue;
                }
                if (isCollectionObject)
                {
                    // Files entries are compared with Contains, which uses each item's Equals, and
                    // each item's ToString is what appears in the quotes.
                    if (propInfo.Name.Equals("Files"))
                    {
                        var newList = newVal as IList;
                        var oldList = oldVal as IList;
                        // Additions are listed before removals; entries present in both lists
                        // produce no line.
                        foreach (var obj in newList!)
                        {
                            if (oldList!.Contains(obj))
                                continue;
                            systemMessage += $"Link \"{obj}\" was added to {propName}.\n";
                        }

                        foreach (var obj in oldList)
                        {
                            if (newList!.Contains(obj))
                                continue;
                            systemMessage += $"Link \"{obj}\" was removed from {propName}.\n";
                        }
                        continue;
                    }
                    
                    // Assignees are matched by Id rather than by reference, so the same user
                    // loaded as a different object is reported neither as added nor as removed.
                    if (p.Equals("Assignees"))
                    {
                        var newAssignees = newVal as ICollection<User>;
                        var oldAssignees = oldVal as ICollection<User>;

                        foreach (var assignee in newAssignees!)
                        {
                            if(oldAssignees!.Any(o => o.Id == assignee.Id))
                                continue;
                            systemMessage += $"Assignee \"{assignee.FullName}\" was added to {propName}.\n";
                        }

                        foreach (var assignee in oldAssignees!)
                        {
                            if(newAssignees!.Any(n => n.Id == assignee.Id))
                                continue;
                            systemMessage += $"Assignee \"{assignee.FullName}\" was removed from {propName}.\n";
                        }
                            
                    }
                    
                    // Other collection properties are not reported.
                    continue;
                }
                
                // A value that became null, or that equals the old one, adds no line.
                if (newVal != null && !newVal.Equals(oldVal))
                {
                    if (propInfo.PropertyType.Equals(typeof(DateTime)) || propInfo.PropertyType.Equals(typeof(DateTime?)))
                    {
                        var oldDate = oldVal as DateTime?;
                        // Both sides are reformatted the same way so the line shows matching
                        // formats.
                        newVal = (newVal as DateTime?)!.Value.ToString("d");
                        oldVal = oldDate!.Value.ToString("d");
                    }
                    else if (propInfo.PropertyType.Equals(typeof(decimal)) || propInfo.PropertyType.Equals(typeof(decimal?)))
                    {
                        newVal = $"{newVal:F2}";
                        oldVal = $"{oldVal:F2}";
                    } else if (p.Equals("StatusId"))
                    {
                        // StatusId is reported as "Status", with both ids replaced by their names
                        // from the filtered list; an id not found there gives an empty name.
                        propName = (propInfo.Name).Replace("Id", "");
                        newVal = statuses.FirstOrDefault(x => x.StatusId == newItem!.StatusId)?.Name ?? "";
                        oldVal = statuses.FirstOrDefault(x => x.StatusId == notification.OldItem!.StatusId)?.Name ?? "";

                        newVal = ((String) newVal).Humanize().Titleize();
                        oldVal = ((String) oldVal).Humanize().Titleize();
                    }
                    else if (p.Equals("IsApproved") && newVal.Equals(true))
                    {
                        systemMessage += $"Job was approved.\n";
                        continue;
                    }
                    
                    systemMessage += $"{propName} has changed from {oldVal} to {newVal}.\n";
                }
            }

            // A message equal to the bare header means no line was appended.
            if (systemMessage.Equals($"{(userClaims == null ? "" : userClaims?.LastName + ", " + userClaims?.FirstName)} has updated this Job.\n"))
            {
                //There was no change to send email for or system message to add.
                return null!;
            }

            // The message is tied to the updated item through its Id.
            return new WorkOrderMessage
            {
                Content = systemMessage,
                ItemId = newItem.Id
            };
        }

        /// <summary>
        /// Saves the message and sends notifications only when CreateSystemMessage found a change;
        /// with no change nothing is stored or emailed.
        /// </summary>
        public override async Task Handle(UpdateEvent<BatchRequest> notification, CancellationToken cancellationToken)
        {
            var systemMessage = CreateSystemMessage(notification);
            // Used below to convert the stored due date from UTC for the assignment email.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            //Check if the notification has a system message and send an email.
            if (systemMessage != null)
            {
                //Add the system message.
                await _unitOfWork.Repository<WorkOrderMessage>().Add(systemMessage);

                var toAddresses = new List<string>();
                
                // The work type name drives tenant selection, the Manufacturing check and the Type
                // text of every email sent here.
                var worktypename = ((await _taskingTypeService.GetType<WorkRequestType>(notification.NewItem.WorkOrderTypeId)).Name);
                // Tenants match by name prefix, so every tenant whose name begins with the work
                // type name is selected.
                var tenants = await _authContext.Tenants
                    .AsNoTracking()
                    .Where(t => t.Name.StartsWith(worktypename))
                    .ToListAsync();

                if (tenants != null)
                {
                    // Loaded once and reused for each tenant below.
                    var allRequestModifiersEmails = await _authContext.UserToRoles.AsNoTracking()
                        .Where(u2r => u2r.RoleName == "RequestModifier")
                        .Select(u2r => u2r.UserEmail)
                        .Distinct()
                        .ToListAsync();

                    var userEmails = new List<string>();
                    foreach (var tenant in tenants)
                    {
                        // For each tenant, the users linked to it through data access who also
                        // hold the RequestModifier role; a user linked to several tenants is added
                        // once per tenant until the final Distinct.
                        var userDataItemsEmails = await _authContext.DataAccess.AsNoTracking()
                            .Where(da => da.LinkedTenantId == tenant.TenantItemId)
                            .Select(da => da.UserEmail)
                            .Where(email => allRequestModifiersEmails.Any(a => a == email))
                            .Distinct()
                            .ToListAsync();
                        
                        userEmails.AddRange(userDataItemsEmails);
                    }
                    
                    toAddresses.AddRange(userEmails);

                    // This work type also adds two fixed recipients.
                    if (worktypename.Equals("Manufacturing"))
                    {
                        toAddresses.Add("first.contact@manufacturing.example");
                        toAddresses.Add("second.contact@manufacturing.example");
                    }

                    // Depends on the exact approval line written by CreateSystemMessage.
                    if (systemMessage.Content.Contains("Job was approved."))
                    {
                        var owner = await _unitOfWork.Repository<User>()
                            .GetById(notification.NewItem.OwnerId, true);

                        var ownerEmail = owner?.Email;
                        
                        toAddresses.Add(ownerEmail);
                    }

                    // The acting user is taken off the list so they are not emailed about their
                    // own change.
                    var currentUser = await _accessor.HttpContext.User.GetCurrentUserFromUnitOfWork(_unitOfWork);
                    if (currentUser != null)
                    {
                        toAddresses.Remove(currentUser.Email);
                    }
                    var emailRequest = new EmailWorkOrderRequest
                    {
                        Id = notification.NewItem.Id,
                        Name = notification.NewItem.Name,
                        Type = (worktypename).Humanize().ToLower(),
                        Message = systemMessage.Content,
                        ToAddresses = toAddresses.Distinct()
                    };
                    
                    // Sends the change text to the collected addresses after duplicates are
                    // removed.
                    await _emailService.WorkOrderUpdated(emailRequest, true);
                }
                // Assignee emails are compared outside the tenant branch, so assignment emails
                // depend only on a message having been created.
                var newAssignees = notification.NewItem.Assignees.Select(a => a.Email);
                var oldAssignees = notification.OldItem.Assignees.Select(a => a.Email);
                var addedAssignees = newAssignees.Except(oldAssignees);
                var removedAssignees = oldAssignees.Except(newAssignees);

                // SequenceEqual is order-sensitive; on a difference both emails are built with
                // their own Except result as recipients, so old {a,b} and new {b,c} send the
                // assigned email to c and the unassigned email to a.
                if (!newAssignees.SequenceEqual(oldAssignees))
                {
                    var assignedEmailRequest = new EmailWorkOrderRequest
                    {
                        Id = notification.NewItem.Id,
                        DueDate = notification.NewItem.DueDate != null ? (TimeZoneInfo.ConvertTimeFromUtc(((DateTime)notification.NewItem.DueDate), timeZone)) : null,
                        Name = notification.NewItem.Name,
                        Type = (worktypename).Humanize().ToLower(),
                        ToAddresses = addedAssignees.Distinct()
                    };

                    // The unassignment email carries no Id or due date, only the name and type.
                    var unassignedEmailRequest = new EmailWorkOrderRequest
                    {
                        Name = notification.NewItem.Name,
                        Type = (worktypename).Humanize().ToLower(),
                        ToAddresses = removedAssignees.Distinct()
                    };
                    
                    await _emailService.WorkRequestAssigned(assignedEmailRequest, true);
                    await _emailService.WorkRequestUnassigned(unassignedEmailRequest, true);
                }
            }
        }
    }
