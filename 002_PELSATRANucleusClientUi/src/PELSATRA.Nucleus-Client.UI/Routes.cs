/*
 * Holds the navigation addresses for the client UI as string constants grouped by area: orders,
 * projects, shipments, scheduling, timesheets, work requests, manufacturing, admin and account.
 * Static helpers build item-specific paths by appending an id or query parameter to one of the
 * base constants. Most values are app-relative paths, and the last group holds absolute external
 * URLs.
 */
namespace PELSATRA.Nucleus.Client.UI
{
    public class Routes
    {
        #region Orders
        public const string ApproveOrders = "/orders/approve";

        public const string NewOrders = "/orders/new";

        public const string Orders = "/orders";

        public const string PendingOrders = "/orders/pending";

        public const string PurchaseOrders = "/orders/purchase";

        public const string Suppliers = "/orders/suppliers";
        #endregion

        #region Projects
        public const string ChargeNumbers = "/projects/chargenumbers";

        public const string Projects = "/projects";
        #endregion

        #region Shipments
        public const string NewShipments = "/shipments/new";

        public const string PendingShipments = "/shipments/pending";

        public const string Shipments = "/shipments";
        #endregion

        #region Scheduling
        public const string UserScheduler = "/scheduling/users";

        public const string ProjectScheduler = "/scheduling/projects";

        public const string SchedulerReporting = "/scheduling/reporting";
        #endregion

        #region Timesheets
        public const string CurrentTimesheets = "/timesheets/current";

        public const string Timesheets = "/timesheets";
        #endregion

        #region Tasking
        #region WorkRequests
        /// <summary>
        /// This is the WorkRequests archive path with the self=true query added; the other "My"
        /// routes follow the same pattern.
        /// </summary>
        public const string MyItems = "/workrequests/archive?self=true";

        public const string MyTasks = "/workrequests/tasks/archive?self=true";

        /// <summary>
        /// Adds the id as a query parameter to the new-status-type path. For example, StatusType(5)
        /// gives "/workrequests/status/types/new?RequestTypeId=5".
        /// </summary>
        public static string StatusType(int id) => $"{NewStatusType}?RequestTypeId={id}";

        /// <summary>
        /// The id is appended as a path segment to the tasks archive path. For example, Task(7)
        /// gives "/workrequests/tasks/archive/7".
        /// </summary>
        public static string Task(int id) => $"{Tasks}/{id}";

        public static string TaskType(int id) => $"{NewTaskType}?RequestTypeId={id}";

        public static string WorkRequest(int id) => $"{WorkRequests}/{id}";
        /// <summary>
        /// Same shape as WorkRequest, but based on the manufacturing work-request archive, so 4
        /// gives "/manufacturing/workrequests/archive/4".
        /// </summary>
        public static string ManufacturingWorkRequest(int id) => $"{ManufacturingWorkRequests}/{id}";

        public static string WorkRequestType(int id) => $"{WorkRequestTypes}/{id}";
        //manufacturing
        public static string BatchRequest(int id) => $"{BatchRequests}/{id}";

        public const string NewStatusType = "/workrequests/status/types/new";

        public const string NewTask = "/workrequests/tasks/new";
        public const string NewDuplicatedTask = "/workrequests/tasks/duplicate";

        public const string NewTaskType = "/workrequests/tasks/types/new";

        public const string NewWorkRequest = "/workrequests/new";
        public const string NewDuplicatedWorkRequest = "/workrequests/duplicate";

        public const string NewWorkRequestType = "/workrequests/types/new";

        public const string Tasking = "/workrequests";

        public const string Tasks = "/workrequests/tasks/archive";

        public const string TaskTypes = "/workrequests/tasks/types";

        public const string WorkRequests = "/workrequests/archive";

        public const string WorkRequestTypes = "/workrequests/types";
        #endregion

        #region Manufacturing
        public const string BatchRequests = "/manufacturing/jobs/archive";

        public const string Manufacturing = "/manufacturing";

        public const string NewManufacturingJob = "/manufacturing/jobs/new";
        /// <summary>
        /// The last segment here is "duplicated", while the work-request equivalents use
        /// "duplicate". Code that matches these strings has to use the exact spelling.
        /// </summary>
        public const string NewManufacturingDuplicatedJob = "/manufacturing/jobs/duplicated";

        public const string NewManufacturingTask = "/manufacturing/tasks/new";
        public const string NewDuplicatedManufacturingTask = "/manufacturing/tasks/duplicated";

        /// <summary>
        /// This is BatchRequests with the self=true query added.
        /// </summary>
        public const string ManufacturingMyJobs = "/manufacturing/jobs/archive?self=true";

        public const string ManufacturingMyRequests = "/manufacturing/workrequests/archive?self=true";
        public const string ManufacturingMyTasks = "/manufacturing/workrequests/tasks/archive?self=true";

        public const string ManufacturingTasks = "/manufacturing/workrequests/tasks/archive";

        public const string ManufacturingWorkRequests = "/manufacturing/workrequests/archive";
        #endregion
        #endregion

        #region Admin
        #region Users
        public const string AdminUsers = "/admin/users";
        #endregion
        #endregion

        #region Account
        public const string AccountSettings = "/accountsettings";
        #endregion

        #region External links
        /// <summary>
        /// Unlike the other values, these are absolute URLs that point outside the app, not
        /// app-relative paths.
        /// </summary>
        public const string ExternalContactUs = "https://www.vendor.example/global/en/offerings/services/solutions.html#ContactUs";

        public const string ProductionReact = "https://hub.portal.example";

        public const string StagingReact = "https://staging-hub.portal.example";
        #endregion
    }
}
