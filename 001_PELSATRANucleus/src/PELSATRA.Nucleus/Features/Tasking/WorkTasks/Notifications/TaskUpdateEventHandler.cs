/*
 * Builds a readable change log for an updated work order task and emails people who were added to
 * or removed from it. CreateSystemMessage compares the old and new task, but only on properties
 * that WorkOrderTaskViewModel marks with SystemMessageAttribute. Those properties are read by name
 * from WorkOrderTask, and the method returns null when nothing changed. Handle awaits the base
 * handler first, then compares the assignee email lists. If they differ, it looks up the task type
 * name and sends one assigned request and one unassigned request.
 */
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.WorkTasks.Notifications;

internal class TaskUpdateEventHandler : BaseUpdateEventHandler<WorkOrderTask, WorkOrderTaskMessage>
{
    private readonly IEmailService _emailService;
    private readonly ITaskingTypeService _taskingTypeService;
    private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    public TaskUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOFWork, IEmailService emailService, ITaskingTypeService taskingTypeService) : base(accessor, unitOFWork)
    {
        _emailService = emailService;
        _taskingTypeService = taskingTypeService;
    }

    /// <summary>
    /// Appends one sentence per changed property to a header naming the current user, so "Doe, Jane
    /// has updated this task." followed by "Name has changed from A to B." for each change.
    /// </summary>
    public override WorkOrderTaskMessage CreateSystemMessage(UpdateEvent<WorkOrderTask> notification)
    {
        var userClaims = _accessor.HttpContext?.User.GetUserClaims();
        // With no HTTP context or claims, the name is dropped and the header starts with " has
        // updated this task.".
        var initialContent = (userClaims == null ? "" : userClaims.LastName + ", " + userClaims.FirstName) + " has updated this task.\n";
        var content = initialContent;
        WorkOrderTask updated = notification.NewItem;

        var oldGetType = typeof(WorkOrderTaskViewModel);

        // Only names are kept here, so every marked view-model property must exist with the same
        // name on WorkOrderTask.
        var props = oldGetType.GetProperties().Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(SystemMessageAttribute))).Select(p => p.Name);


        Type type = typeof(WorkOrderTask);

        foreach (string prop in props)
        {
            PropertyInfo propInfo = type.GetProperty(prop);
            
            var newValue = propInfo.GetValue(updated);
            var oldValue = propInfo.GetValue(notification.OldItem);
            var propName = propInfo.Name.Humanize().Titleize();

            //Are we dealing with a collection field?
            bool IntcollectionField = propInfo.PropertyType.IsGenericType && propInfo.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>);
            // A property that was null and now has a value is reported as "set to". This includes
            // collection properties, which skip the collection diff below.
            if (oldValue == null)
            {
                if (newValue == null) continue; // Both are null, no change.

                if (propInfo.PropertyType.Equals(typeof(DateTime)) || propInfo.PropertyType.Equals(typeof(DateTime?)))
                {
                    var newDateTimeValue = newValue as DateTime?;
                    // "d" gives the current culture's short date, without the time.
                    newValue = newDateTimeValue.Value.ToString("d");
                }
                else if (propInfo.PropertyType.Equals(typeof(Decimal)) || propInfo.PropertyType.Equals(typeof(decimal?)))
                {
                    // F2 renders two decimals, so 12.5 becomes "12.50".
                    newValue = String.Format("{0:F2}", newValue);
                }

                content += $"{propName} was set to {newValue}.\n";
            }
            else if(IntcollectionField)
            {
                // Files are diffed by list membership through Contains, so one sentence is written
                // per added or removed link instead of a before/after pair.
                if (propInfo.Name.Equals("Files"))
                {
                    var newFileList = newValue as IList;
                    var oldFileList = oldValue as IList;
                    var addedFiles = newFileList.Cast<object>().Where(o => !oldFileList.Contains(o));
                    foreach (var file in addedFiles)
                    {
                        content += $"Link \"{file}\" was added to {propName}.\n";
                    }
                    var removedFies = oldFileList.Cast<object>().Where(o => !newFileList.Contains(o));
                    foreach (var file in removedFies)
                    {
                        content += $"Link \"{file}\" was removed from {propName}.\n";
                    }
                    continue;
                }

                // Assignees are matched by Id rather than by reference, so reloaded User objects
                // for the same person do not count as changes.
                if (prop.Equals("Assignees"))
                {
                    var newAssignees = newValue as ICollection<User>;
                    var oldAssignees = oldValue as ICollection<User>;
                    foreach (var assignee in newAssignees)
                    {
                        if (!oldAssignees.Any(o => o.Id == assignee.Id))
                        {
                            content += $"Assignee \"{assignee.FullName}\" was added to {propName}.\n";
                        }
                    }

                    foreach (var assignee in oldAssignees)
                    {
                        if (!newAssignees.Any(n => n.Id == assignee.Id))
                        {
                            content += $"Assignee \"{assignee.FullName}\" was removed from {propName}.\n";
                        }
                    }

                }
            }            
            else if (!object.Equals(newValue, oldValue))
            {
               

                // This is reached only when object.Equals finds the boxed values different. Dates
                // are compared including their time but displayed as short dates only.
                if (propInfo.PropertyType.Equals(typeof(DateTime)) || propInfo.PropertyType.Equals(typeof(DateTime?)))
                {
                    var oldDateValue = oldValue as DateTime?;
                    var oldDateString = oldDateValue.Value.ToString("d");

                    newValue = (newValue as DateTime?)?.ToString("d");
                    oldValue = oldDateString;
                }
                else if (propInfo.PropertyType.Equals(typeof(Decimal)) || propInfo.PropertyType.Equals(typeof(decimal?)))
                {
                    newValue = String.Format("{0:F2}", newValue);
                    oldValue = String.Format("{0:F2}", oldValue);
                }
                else if (prop.Equals("StatusId"))
                {
                    // Replace strips every "Id" in the name, turning "StatusId" into "Status".
                    propName = propInfo.Name.Replace("Id", "");
                    // Numeric status ids are turned into titleized status names, so the message
                    // shows names instead of numbers.
                    oldValue = WorkOrderStatus.StatusIdToName(Convert.ToInt32(oldValue)).Humanize().Titleize();
                    newValue = WorkOrderStatus.StatusIdToName(Convert.ToInt32(newValue)).Humanize().Titleize();
                    
                }
                

                content += $"{propName} has changed from {oldValue} to {newValue}.\n";
            }
        }
        // If no sentence was appended, no system message is produced.
        if (content.Equals(initialContent)) return null;
        return new WorkOrderTaskMessage()
        {
            Content = content,
            ItemId = updated.Id
        };
    }


    /// <summary>
    /// Assignee emails are sent only after the base update handling has finished.
    /// </summary>
    public override async Task Handle(UpdateEvent<WorkOrderTask> notification, CancellationToken cancellationToken)
    {
        await base.Handle(notification, cancellationToken);

        var newAssigneeEmails = notification.NewItem.Assignees.Select(a => a.Email);
        var oldAssigneeEmails = notification.OldItem.Assignees.Select(a => a.Email);

        // SequenceEqual is order-sensitive. If [a, b] becomes [b, a], both emails are sent, but
        // their recipient lists are empty.
        if (!newAssigneeEmails.SequenceEqual(oldAssigneeEmails)) //Assignees Changed, send out emails
        {
            var requestItemTypeName = (await _taskingTypeService.GetType<WorkTaskType>(notification.NewItem.WorkTaskTypeId)).Name;
            
            // The due date is treated as UTC and converted to this zone before it is put in the
            // assignment email.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var removedAssignees = oldAssigneeEmails.Except(newAssigneeEmails);
            

            // Recipients are only the emails present now that were absent before. For example,
            // going from old [a, b] to new [b, c] sends to c.
            var assignedEmailRequest = new EmailWorkOrderRequest()
            {
                Id = notification.NewItem.Id,
                DueDate = notification.NewItem.DueDate == null ? null : TimeZoneInfo.ConvertTimeFromUtc(notification.NewItem.DueDate.Value, timeZoneInfo),
                Name = notification.NewItem.Name,
                Type = requestItemTypeName.Humanize().ToLower(),
                ToAddresses = newAssigneeEmails.Except(oldAssigneeEmails)
            };

            // The unassigned request carries only the name and type. With the same example, it
            // goes to a.
            var unassignedEmailRequest = new EmailWorkOrderRequest()
            {
                Name = notification.NewItem.Name,
                Type = requestItemTypeName.Humanize().ToLower(),
                ToAddresses = removedAssignees
            };

			// Both sends run whenever the lists differ, even if one of them has no recipients.
			await _emailService.TaskAssigned(assignedEmailRequest);
            await _emailService.TaskUnassigned(unassignedEmailRequest);
		}
    }
}
