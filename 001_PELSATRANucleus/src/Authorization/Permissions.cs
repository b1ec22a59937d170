/*
 * Defines the permission codes as an enum backed by short, laid out in blocks of one hundred. The
 * first member of each group has an explicit value written in binary (0, 101, 201, 301, 400, 500,
 * 600, 700, 800, 900), and each later member takes the previous value plus one. Most groups carry
 * a LinkedToFeatureAttribute naming a CompanyFeatures entry. The CRUD codes, the user and role
 * codes, CanArchive, CanBypassPipeline, CanSoftDelete and AccessAll carry none.
 */
namespace PELSATRA.Nucleus.Authorization;

/// <summary>
/// Because the enum is backed by short, every value must fit in -32768 to 32767.
/// </summary>
[GraphQLEnumAttribute]
public enum Permissions : short
{
    /// <summary>
    /// The values are sequence numbers, not bit flags, so OR-ing members can produce another
    /// member: CanCreate (1) | CanRead (2) gives 3, which is CanUpdate.
    /// </summary>
    NotSet = 0b_0000_0000_0000_0000,
    CanCreate,
    CanRead,
    CanUpdate,
    CanDelete,

    //Orders & Purchasing
    [LinkedToFeatureAttribute(CompanyFeatures.Orders)]
    CanApproveOrder = 0b_0000_0000_0110_0101,
    /// <summary>
    /// This takes 102 from CanApproveOrder, whose binary literal is 101.
    /// </summary>
    [LinkedToFeatureAttribute(CompanyFeatures.Orders)]
    CanPurchaseOrder,

    //Shipping
    [LinkedToFeatureAttribute(CompanyFeatures.Shipments)]
    CanShipShipment = 0b_0000_0000_1100_1001,

    //Projects
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanApproveProject = 0b_0000_0001_0010_1101,

    /// <summary>
    /// The Projects codes run from 302 here up to CanModifyViableProjectRecords at 315. Inserting
    /// or reordering members shifts every value after the change.
    /// </summary>
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanCreateViableProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyViableProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyOwnHoursViableProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyHoursViableProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanDeactivateViableProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanCreateSiemensProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifySiemensProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyOwnHoursSiemensProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyHoursSiemensProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanDeactivateSiemensProjects,
    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanViewSiemensProjectRecords,

    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanViewViableProjectRecords,

    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifySiemensProjectRecords,

    [LinkedToFeatureAttribute(CompanyFeatures.Projects)]
    CanModifyViableProjectRecords,

    //Timesheets
    [LinkedToFeatureAttribute(CompanyFeatures.Timesheets)]
    CanReadTimesheet = 0b_0000_0001_1001_0000,
    /// <summary>
    /// Numbered on from CanReadTimesheet (400), so this is 401 and CanLockTimesheet is 402.
    /// </summary>
    [LinkedToFeatureAttribute(CompanyFeatures.Timesheets)]
    CanApproveTimesheet,
    [LinkedToFeatureAttribute(CompanyFeatures.Timesheets)]
    CanLockTimesheet,

    //User & Role
    CanGetRoles = 0b_0000_0001_1111_0100,
    /// <summary>
    /// CanSetRoles is 501 and CanRemoveRoles is 502, following CanGetRoles at 500.
    /// </summary>
    CanSetRoles,
    CanRemoveRoles,
    /// <summary>
    /// The explicit literal restarts numbering at 600, so CanUpdateUser through CantRemoveRoles
    /// take 601 to 604.
    /// </summary>
    CanCreateUser = 0b_0000_0010_0101_1000,
    CanUpdateUser,
    CantRead,
    CantSetRoles,
    CantRemoveRoles,
    
    //Work Requests
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanCreateWorkRequestType = 0b_0000_0010_1011_1100,
    /// <summary>
    /// Numbering continues from 700 through CreateWorkOrder at 720. A member appended below
    /// CreateWorkOrder without a literal would get 721.
    /// </summary>
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyWorkRequestType,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanCreateWorkTaskType,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyWorkTaskType,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanCreateTask,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyTask,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyRequest,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanCreateWorkPipelineType,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyWorkPipelineType,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanApproveBatchRequest,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanAddHoursOverEstimate,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanModifyBillingSection,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CanAcceptBatchRequest,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    WorkRequests,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    PrivilegedAccess,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    ProjectTeam,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CreateWorkRequest,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    ViewTasks,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    ReadTasks,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    Manufacturing,
    [LinkedToFeatureAttribute(CompanyFeatures.WorkRequests)]
    CreateWorkOrder,

    //How To Permissions are named. There are several naming schemes currently. If adding to one of the sets below, please utilize the naming scheme within the set, 
    //If adding a new set, please preface your permissions with CanRead and CanModify.

    //Default Scheduling
    [LinkedToFeatureAttribute(CompanyFeatures.Scheduling)]
    CanApproveScheduling = 0b_0000_0011_0010_0000,

    //Asset Inventory
    CanArchive = 0b_0000_0011_1000_0100,

    /// <summary>
    /// The explicit 801 keeps this code in the scheduling block after CanApproveScheduling (800).
    /// Declared after CanArchive without a literal, it would take 901.
    /// </summary>
    CanBypassPipeline = 0b_0000_0011_0010_0001,

    /// <summary>
    /// This is set to 802 explicitly for the same reason. C# allows duplicate enum values, so a new
    /// implicit member after CanApproveScheduling would take 801 and silently equal
    /// CanBypassPipeline.
    /// </summary>
    CanSoftDelete = 0b_0000_0011_0010_0010,

    /// <summary>
    /// nameof yields the plain string "AccessAll". The value, 32767, is short.MaxValue, so no
    /// member can sit above it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = nameof(PermissionNames.AccessAll), Description = "This allows the user to access every feature")]
    AccessAll = 0b_0111_1111_1111_1111
    
}
