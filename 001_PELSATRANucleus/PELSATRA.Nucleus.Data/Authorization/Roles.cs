namespace PELSATRA.Nucleus.Authorization;

/// <summary>
/// The permissions each role grants. The seeded roles of the same name grant exactly these, so holding
/// all the permissions of a set means holding the role.
/// </summary>
public static class Roles
{
    public static readonly IEnumerable<Permissions> Admin = new[] { Permissions.AccessAll };

    /// <summary>What every member of staff may do: read (their own permissions and roles, among others), and see, raise and work on requests and tasks.</summary>
    public static readonly IEnumerable<Permissions> Employee = new[]
    {
        Permissions.CanRead,
        Permissions.WorkRequests,
        Permissions.PrivilegedAccess,
        Permissions.ProjectTeam,
        Permissions.CreateWorkRequest,
        Permissions.ViewTasks,
        Permissions.ReadTasks
    };

    /// <summary>Works in manufacturing: sees the manufacturing screens and creates jobs.</summary>
    public static readonly IEnumerable<Permissions> ManufacturingMember = new[] { Permissions.Manufacturing, Permissions.CreateWorkOrder };

    public static readonly IEnumerable<Permissions> RequestModifier = new[] { Permissions.CanModifyRequest };

    public static readonly IEnumerable<Permissions> TaskCreator = new[] { Permissions.CanCreateTask };

    public static readonly IEnumerable<Permissions> TaskModifier = new[] { Permissions.CanModifyTask };

    /// <summary>Accepts and approves jobs (batch requests) in their workflow.</summary>
    public static readonly IEnumerable<Permissions> JobApprover = new[] { Permissions.CanAcceptBatchRequest, Permissions.CanApproveBatchRequest };

    /// <summary>Approves, denies or sends back the orders awaiting approval.</summary>
    public static readonly IEnumerable<Permissions> OrderApprover = new[] { Permissions.CanApproveOrder };

    public static readonly IEnumerable<Permissions> BillingModifier = new[] { Permissions.CanModifyBillingSection };

    public static readonly IEnumerable<Permissions> SchedulerApprover = new[] { Permissions.CanApproveScheduling };

    public static readonly IEnumerable<Permissions> ViableEmployee = new[] { Permissions.CanModifyOwnHoursViableProjects };

    public static readonly IEnumerable<Permissions> SiemensEmployee = new[] { Permissions.CanModifyOwnHoursSiemensProjects };

    /// <summary>Reads, approves and locks the timesheets of their tenant; mailed when a timesheet under it is submitted or locked.</summary>
    public static readonly IEnumerable<Permissions> TimesheetApprover = new[]
    {
        Permissions.CanReadTimesheet,
        Permissions.CanApproveTimesheet,
        Permissions.CanLockTimesheet
    };

    /// <summary>The managers of the company's projects (the role the project-manager list reads).</summary>
    public static readonly IEnumerable<Permissions> ViableProjectManager = new[] { Permissions.CanApproveProject };

    public static readonly IEnumerable<Permissions> ViableAdmin = new[]
    {
        Permissions.CanCreateViableProjects,
        Permissions.CanModifyViableProjects,
        Permissions.CanModifyHoursViableProjects,
        Permissions.CanDeactivateViableProjects,
        Permissions.CanViewViableProjectRecords,
        Permissions.CanModifyViableProjectRecords
    };
}
