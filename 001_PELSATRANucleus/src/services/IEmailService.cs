/*
 * Sends notification emails for status changes, timesheet deadlines, task and work request
 * assignment, user messages and bugs. Each method takes a request object specific to its event.
 */
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Utilities;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services;

public interface IEmailService
{
    /// <summary>
    /// Status and message emails are generic over the model, which must be a class implementing
    /// IModel.
    /// </summary>
    ValueTask StatusUpdate<TObj>(EmailStatusRequest<TObj> request) where TObj : class, IModel;
    ValueTask TimesheetDue(EmailTimesheetRequest request);
    ValueTask TimesheetLate(EmailTimesheetRequest request);
    ValueTask TaskAssigned(EmailWorkOrderRequest request);
    ValueTask TaskUnassigned(EmailWorkOrderRequest request);
    /// <summary>
    /// isBatch defaults to false. The four work-order and work-request methods all accept it.
    /// </summary>
    ValueTask WorkOrderCreated(EmailWorkOrderRequest request, bool isBatch = false);
    ValueTask WorkOrderUpdated(EmailWorkOrderRequest request, bool isBatch = false);
    ValueTask WorkRequestAssigned(EmailWorkOrderRequest request, bool isBatch = false);
    ValueTask WorkRequestUnassigned(EmailWorkOrderRequest request, bool isBatch = false);
    ValueTask UserMessageAdded<TObj>(EmailUserMessageRequest<TObj> request) where TObj : class, IModel;
    ValueTask BugCreated(EmailBugRequest request);
}
