/*
 * Defines mail settings with local defaults and a service that builds each notification's subject
 * and body and passes them to Send. Work order and request mails share WorkOrderBody, which adds a
 * due date, a message and a client link only when present. Send drops blank and duplicate
 * addresses, sends nothing when none remain, and either delivers over SMTP or writes the message
 * to a pickup directory.
 */
using System.Net.Mail;

namespace PELSATRA.Nucleus.Services.EmailService;

public class EmailSettings
{
    /// <summary>
    /// The defaults apply when the Email configuration section leaves a value out.
    /// </summary>
    public string From { get; set; } = "nucleus@pelsatra.example";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 25;
    /// <summary>Where mails are written as .eml files instead of being sent (SmtpDeliveryMethod.SpecifiedPickupDirectory), when set.</summary>
    public string? PickupDirectory { get; set; }
    /// <summary>The address of the client, for the links in the mails.</summary>
    public string BaseUrl { get; set; } = "http://localhost:5000";
}

/// <summary>Builds each notification mail from its request and sends it with <see cref="SmtpClient"/>.</summary>
public class EmailService : IEmailService
{
    private readonly EmailSettings _settings;

    public EmailService(Microsoft.Extensions.Options.IOptions<EmailSettings> settings) => _settings = settings.Value;

    /// <summary>
    /// For a WorkOrder with id 12 this reads like "Work order 12 moved from Open to Closed.", with
    /// the type name and statuses humanized.
    /// </summary>
    public ValueTask StatusUpdate<TObj>(EmailStatusRequest<TObj> request) where TObj : class, IModel =>
        Send(request, request.Subject,
            $"{typeof(TObj).Name.Humanize()} {request.Value.Id} moved from {request.PreviousStatus.Humanize()} to {request.NextStatus.Humanize()}.");

    public ValueTask TimesheetDue(EmailTimesheetRequest request) =>
        Send(request, "Timesheet due", $"Your timesheet is due on {request.DueDate:d} at {request.DueTime:t}.");

    public ValueTask TimesheetLate(EmailTimesheetRequest request) =>
        Send(request, "Timesheet late", $"Your timesheet was due on {request.DueDate:d} at {request.DueTime:t} and has not been submitted.");

    /// <summary>
    /// Task mails link to the tasks archive, not to the request archive that Path picks.
    /// </summary>
    public ValueTask TaskAssigned(EmailWorkOrderRequest request) =>
        Send(request, $"Task assigned: {request.Name}", WorkOrderBody(request, "You have been assigned the task", "workrequests/tasks/archive"));

    public ValueTask TaskUnassigned(EmailWorkOrderRequest request) =>
        Send(request, $"Task unassigned: {request.Name}", WorkOrderBody(request, "You are no longer assigned the task", "workrequests/tasks/archive"));

    /// <summary>
    /// isBatch switches the wording and link. With isBatch true and Name "X", the subject is "Job
    /// created: X" and the body begins "A job was created: X (Type)."
    /// </summary>
    public ValueTask WorkOrderCreated(EmailWorkOrderRequest request, bool isBatch = false) =>
        Send(request, $"{Kind(isBatch)} created: {request.Name}", WorkOrderBody(request, $"A {Kind(isBatch).ToLower()} was created", Path(isBatch)));

    public ValueTask WorkOrderUpdated(EmailWorkOrderRequest request, bool isBatch = false) =>
        Send(request, $"{Kind(isBatch)} updated: {request.Name}", WorkOrderBody(request, $"A {Kind(isBatch).ToLower()} was updated", Path(isBatch)));

    public ValueTask WorkRequestAssigned(EmailWorkOrderRequest request, bool isBatch = false) =>
        Send(request, $"{Kind(isBatch)} assigned: {request.Name}", WorkOrderBody(request, $"You have been assigned the {Kind(isBatch).ToLower()}", Path(isBatch)));

    public ValueTask WorkRequestUnassigned(EmailWorkOrderRequest request, bool isBatch = false) =>
        Send(request, $"{Kind(isBatch)} unassigned: {request.Name}", WorkOrderBody(request, $"You are no longer assigned the {Kind(isBatch).ToLower()}", Path(isBatch)));

    public ValueTask UserMessageAdded<TObj>(EmailUserMessageRequest<TObj> request) where TObj : class, IModel =>
        Send(request, $"New message on {typeof(TObj).Name.Humanize()} {request.Item.Id}", request.Content);

    /// <summary>
    /// A null reporter leaves the name and the parentheses empty, and the message is still sent.
    /// </summary>
    public ValueTask BugCreated(EmailBugRequest request) =>
        Send(request, "Bug reported", $"{request.Reporter?.FullName} ({request.Reporter?.Email}) reported:\n\n{request.Message}");

    private static string Kind(bool isBatch) => isBatch ? "Job" : "Work request";

    private static string Path(bool isBatch) => isBatch ? "manufacturing/jobs/archive" : "workrequests/archive";

    private string WorkOrderBody(EmailWorkOrderRequest request, string what, string path)
    {
        var lines = new List<string> { $"{what}: {request.Name} ({request.Type})." };
        if (request.DueDate.HasValue)
        {
            lines.Add($"Due: {request.DueDate:d}");
        }

        if (!string.IsNullOrWhiteSpace(request.Message))
        {
            lines.Add(request.Message);
        }

        if (request.Id != 0)
        {
            lines.Add($"{_settings.BaseUrl.TrimEnd('/')}/{path}/{request.Id}");
        }

        return string.Join("\n\n", lines);
    }

    private async ValueTask Send(EmailServiceRequest request, string subject, string body)
    {
        // Distinct compares exact strings, so addresses that differ only in case are both kept.
        var addresses = request.ToAddresses.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        if (addresses.Count == 0)
        {
            // A request with no usable address is a silent no-op.
            return;
        }

        using var message = new MailMessage { From = new MailAddress(_settings.From), Subject = subject, Body = body };
        addresses.ForEach(message.To.Add);
        using var client = new SmtpClient(_settings.Host, _settings.Port);
        if (!string.IsNullOrEmpty(_settings.PickupDirectory))
        {
            Directory.CreateDirectory(_settings.PickupDirectory);
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            // The pickup path is made absolute, as SmtpClient requires, after the directory is
            // created so delivery has somewhere to write.
            client.PickupDirectoryLocation = System.IO.Path.GetFullPath(_settings.PickupDirectory);
        }

        await client.SendMailAsync(message);
    }
}
