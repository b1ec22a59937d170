namespace PELSATRA.Nucleus.Utilities;

public static class Enumerations
{
    /// <summary>The timesheet statuses, as the <see cref="Data.Models.TimesheetStatus"/> rows number them.</summary>
    public enum TimesheetStatus
    {
        New = Data.Models.TimesheetStatus.PendingSubmission,
        NeedsAttention = Data.Models.TimesheetStatus.NeedsAttention,
        AwaitingApproval = Data.Models.TimesheetStatus.AwaitingApproval,
        Approved = Data.Models.TimesheetStatus.Approved,
        Locked = Data.Models.TimesheetStatus.Locked
    }
}
