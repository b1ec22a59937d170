/*
 * Fills the reference and starter data the app expects, checking each table before writing to it
 * so a restart adds nothing twice. Seed runs the steps in order: it adds the statuses, priorities,
 * order and purchasing kinds and payment methods, then roles with permissions, then an
 * organisation. Each table is skipped on its own, so a table that already has rows is left alone
 * while empty ones are still filled. The organisation step depends on the earlier ones, because
 * its project and request-type statuses use the status and priority ids seeded before it. Ids are
 * set explicitly so the public constants match the stored rows.
 */
using System.Reflection;
using Humanizer;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Constants;

namespace PELSATRA.Nucleus.Data;

/// <summary>
/// The rows the app needs to exist, added at start to the tables that are empty: the statuses, priorities
/// and purchasing kinds with the ids the code uses, the roles with their permissions, and one organisation
/// to work in (a company with two departments, four users with roles, a project and a work request type
/// with its statuses and pipeline).
/// </summary>
public static class ApplicationDbSeed
{
    /// <summary>
    /// The seeded company takes its name from the same constant the company-type code uses, so the
    /// two stay equal.
    /// </summary>
    public const string CompanyName = CompanyConstants.Viable;
    public const string ManufacturingDepartment = "Manufacturing";
    public const string EngineeringDepartment = "Engineering";

    /// <summary>
    /// Each seeded user has an email and an id. AddUser sets the id on the user row and keys that
    /// user's role, feature and tenant rows by the email.
    /// </summary>
    public const string AdminEmail = "alex.morgan@pelsatra.example";
    public const int AdminId = 1;
    public const string LeadEmail = "lee.carter@pelsatra.example";
    public const int LeadId = 2;
    public const string EngineerEmail = "erin.walsh@pelsatra.example";
    public const int EngineerId = 3;
    public const string RequesterEmail = "riley.jones@pelsatra.example";
    public const int RequesterId = 4;
    /// <summary>A user whose account is disabled.</summary>
    public const string DisabledEmail = "dana.cole@pelsatra.example";
    public const int DisabledId = 5;

    /// <summary>
    /// These ids are written explicitly in SeedOrganisation, so other code can refer to these rows
    /// by constant without looking them up.
    /// </summary>
    public const int ProjectTemplateId = 1;
    public const int LaborChargeNumberId = 1;
    public const int ProjectId = 1;

    /// <summary>
    /// This name is used for both the manufacturing request type and its task type.
    /// </summary>
    public const string WorkRequestTypeName = "Manufacturing";
    public const int WorkRequestTypeId = 1;
    public const int WorkTaskTypeId = 1;
    public const int WorkRequestTypePipelineId = 1;
    /// <summary>A request type for ordinary work requests (the new-request form leaves manufacturing to jobs).</summary>
    public const string EngineeringRequestTypeName = "Engineering";
    /// <summary>
    /// The engineering task type reuses this value as its own id, so it must differ from
    /// WorkTaskTypeId.
    /// </summary>
    public const int EngineeringRequestTypeId = 2;

    /// <summary>
    /// Reference tables are filled first, then roles, then the organisation. The project and
    /// request-type rows point at the status and priority ids added earlier.
    /// </summary>
    public static void Seed(ApplicationDbContext context)
    {
        SeedStatuses<WorkOrderStatus>(context);
        SeedStatuses<OrderStatus>(context);
        SeedStatuses<TimesheetStatus>(context);
        SeedStatuses<ProjectStatus>(context);
        SeedStatuses<ProjectRecordStatus>(context);
        SeedStatuses<ShipmentStatus>(context);
        SeedStatuses<UserStatus>(context);

        // Each call saves separately, so a failure part way through leaves the earlier tables
        // filled.
        SeedWhenEmpty(context,
            new WorkOrderPriority { Id = PriorityConstants.WorkOrderLowId, Name = PriorityConstants.WorkOrderLow },
            new WorkOrderPriority { Id = PriorityConstants.WorkOrderMediumId, Name = PriorityConstants.WorkOrderMedium },
            new WorkOrderPriority { Id = PriorityConstants.WorkOrderHighId, Name = PriorityConstants.WorkOrderHigh });
        SeedWhenEmpty(context,
            new ProjectPriority { Id = PriorityConstants.ProjectLowId, Name = PriorityConstants.ProjectLow },
            new ProjectPriority { Id = PriorityConstants.ProjectMediumId, Name = PriorityConstants.ProjectMedium },
            new ProjectPriority { Id = PriorityConstants.ProjectHighId, Name = PriorityConstants.ProjectHigh });
        SeedWhenEmpty(context,
            new PurchaseOrderType { Id = PurchaseOrderTypeConstants.RDId, Name = PurchaseOrderTypeConstants.RD },
            new PurchaseOrderType { Id = PurchaseOrderTypeConstants.ProductionId, Name = PurchaseOrderTypeConstants.Production },
            new PurchaseOrderType { Id = PurchaseOrderTypeConstants.OpexId, Name = PurchaseOrderTypeConstants.Opex },
            new PurchaseOrderType { Id = PurchaseOrderTypeConstants.AMId, Name = PurchaseOrderTypeConstants.AM });
        SeedWhenEmpty(context,
            new PurchasingType { Id = PurchasingTypeConstants.MyMallId, Name = PurchasingTypeConstants.MyMall, CompanyType = PurchasingTypeConstants.MyMallCompanyType },
            new PurchasingType { Id = PurchasingTypeConstants.BlanketPOId, Name = PurchasingTypeConstants.BlanketPO, CompanyType = PurchasingTypeConstants.BlanketPOCompanyType },
            new PurchasingType { Id = PurchasingTypeConstants.ViableId, Name = PurchasingTypeConstants.Viable, CompanyType = PurchasingTypeConstants.ViableCompanyType },
            new PurchasingType { Id = PurchasingTypeConstants.NewSiemensPOId, Name = PurchasingTypeConstants.NewSiemensPO, CompanyType = PurchasingTypeConstants.NewSiemensPOCompanyType });
        SeedWhenEmpty(context,
            new OrderPaymentMethod { Id = OrderPaymentMethodConstants.ViableACHId, Name = OrderPaymentMethodConstants.ViableACH, CompanyType = OrderPaymentMethodConstants.ViableACHCompanyType },
            new OrderPaymentMethod { Id = OrderPaymentMethodConstants.ViableCheckId, Name = OrderPaymentMethodConstants.ViableCheck, CompanyType = OrderPaymentMethodConstants.ViableCheckCompanyType },
            new OrderPaymentMethod { Id = OrderPaymentMethodConstants.ViableVisaId, Name = OrderPaymentMethodConstants.ViableVisa, CompanyType = OrderPaymentMethodConstants.ViableVisaCompanyType });

        // Each public static field of Roles becomes one role row. The field name is the role name,
        // and Humanize turns it into a title: "TimesheetApprover" becomes "Timesheet Approver".
        // Every such field must hold an IEnumerable<Permissions>, or the cast on the next lines
        // throws.
        if (!context.RolesToPermissions.Any())
        {
            foreach (var role in typeof(Roles).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                context.Add(new RoleToPermissions(role.Name, role.Name.Humanize(LetterCasing.Title), (IEnumerable<Permissions>)role.GetValue(null)!));
            }

            context.SaveChanges();
        }

        // The organisation is added only when there are no tenants and no users at all.
        // IgnoreQueryFilters makes users hidden by global filters count as existing.
        if (!context.Tenants.Any() && !context.Users.IgnoreQueryFilters().Any())
        {
            SeedOrganisation(context);
        }
    }

    /// <summary>
    /// Adds the status rows only when the status table is empty.
    /// </summary>
    private static void SeedStatuses<TStatus>(ApplicationDbContext context) where TStatus : BaseStatus<TStatus>, new() =>
        SeedWhenEmpty(context, StatusRows<TStatus>().ToArray());

    /// <summary>One row a constant of the status class, named after the constant ("NeedsAttention" is "Needs Attention").</summary>
    private static IEnumerable<TStatus> StatusRows<TStatus>() where TStatus : BaseStatus<TStatus>, new() =>
        typeof(TStatus).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(int))
            .Select(f => (int)f.GetRawConstantValue()!)
            .Distinct()
            .Select(id => new TStatus { Id = id, Name = BaseStatus<TStatus>.StatusIdToName(id).Humanize(LetterCasing.Title) });

    /// <summary>
    /// IgnoreQueryFilters checks every row, including ones a global filter would hide. The rows are
    /// added and saved in one call; a non-empty table is left untouched.
    /// </summary>
    private static void SeedWhenEmpty<TModel>(ApplicationDbContext context, params TModel[] rows) where TModel : class
    {
        if (context.Set<TModel>().IgnoreQueryFilters().Any())
        {
            return;
        }

        context.Set<TModel>().AddRange(rows);
        context.SaveChanges();
    }

    private static void SeedOrganisation(ApplicationDbContext context)
    {
        // ORs every value of the enum together, starting from None, so the company and every
        // seeded user get all features.
        var features = Enum.GetValues<CompanyFeatures>().Aggregate(CompanyFeatures.None, (all, feature) => all | feature);
        var company = Company.AddTenantToDatabaseWithSaveChanges(CompanyName, features, context);
        // Both departments take the company as their parent, so the company must be created first.
        var manufacturing = Department.AddTenantToDatabaseWithSaveChanges(ManufacturingDepartment, company, context);
        var engineering = Department.AddTenantToDatabaseWithSaveChanges(EngineeringDepartment, company, context);

        // Users in the company tenant sit at its top level, while the lead and engineer sit in a
        // department. AddUser adds the Employee role to every user.
        AddUser(context, AdminId, AdminEmail, "Alex", "Morgan", company, features, nameof(Roles.Admin), nameof(Roles.TimesheetApprover));
        AddUser(context, LeadId, LeadEmail, "Lee", "Carter", manufacturing, features,
            nameof(Roles.RequestModifier), nameof(Roles.TaskModifier), nameof(Roles.TaskCreator), nameof(Roles.BillingModifier), nameof(Roles.SchedulerApprover), nameof(Roles.ViableProjectManager), nameof(Roles.JobApprover), nameof(Roles.TimesheetApprover), nameof(Roles.ViableEmployee), nameof(Roles.ManufacturingMember));
        AddUser(context, EngineerId, EngineerEmail, "Erin", "Walsh", engineering, features, nameof(Roles.TaskCreator), nameof(Roles.ViableEmployee));
        AddUser(context, RequesterId, RequesterEmail, "Riley", "Jones", company, features, nameof(Roles.ViableEmployee), nameof(Roles.ManufacturingMember));
        // With no roles passed, this user gets only Employee.
        AddUser(context, DisabledId, DisabledEmail, "Dana", "Cole", company, features);
        // AddUser always writes IsDisabled as false. Local finds the tracked user just added,
        // before any save, and flips the flag there. Single throws unless exactly one tracked user
        // has that id.
        context.Users.Local.Single(u => u.Id == DisabledId).IsDisabled = true;
        // Users are saved here, before the charge number and project that name them as owner,
        // manager and engineering lead.
        context.SaveChanges();

        // The template and charge number are added first because the project refers to both by id.
        context.Add(new ProjectTemplate { Id = ProjectTemplateId, Name = "Contoso Standard", CompanyType = ProjectConstants.Viable });
        context.Add(new ChargeNumber
        {
            Id = LaborChargeNumberId,
            Name = "LAB-1000",
            OwnerId = AdminId,
            SiemensPurchaseOrderTypeId = PurchaseOrderTypeConstants.ProductionId,
            ViablePurchaseOrderTypeId = PurchaseOrderTypeConstants.RDId
        });
        context.Add(new Project
        {
            Id = ProjectId,
            Name = "Contoso Line Upgrade",
            CompanyType = ProjectConstants.Viable,
            CustomerName = CompanyConstants.Viable,
            OwnerId = LeadId,
            ProjectManagerId = LeadId,
            EngineeringLeadId = EngineerId,
            ProjectTemplateId = ProjectTemplateId,
            LaborChargeNumberId = LaborChargeNumberId,
            PriorityId = PriorityConstants.ProjectMediumId,
            StatusId = ProjectStatus.Open
        });

        // The type is scoped to the manufacturing department through its DataKey. Batches need
        // both an approver and an accepter, and the lead is the default for each.
        context.Add(new WorkRequestType
        {
            Id = WorkRequestTypeId,
            Name = WorkRequestTypeName,
            Department = manufacturing.DataKey,
            AdditionalData = "{}",
            WorkOrderRequirements = "",
            BatchRequiresApprover = true,
            BatchRequiresAccepter = true,
            DefaultReviewer = new List<int> { LeadId },
            DefaultAcceptors = new List<int> { LeadId }
        });
        context.Add(new WorkTaskType
        {
            Id = WorkTaskTypeId,
            Name = WorkRequestTypeName,
            Department = manufacturing.DataKey,
            AdditionalData = "{}",
            WorkRequestTypeId = WorkRequestTypeId
        });
        // The engineering type has no batch approval settings and no default reviewers.
        context.Add(new WorkRequestType
        {
            Id = EngineeringRequestTypeId,
            Name = EngineeringRequestTypeName,
            Department = engineering.DataKey,
            AdditionalData = "{}",
            WorkOrderRequirements = ""
        });
        context.Add(new WorkTaskType
        {
            Id = EngineeringRequestTypeId,
            Name = EngineeringRequestTypeName,
            Department = engineering.DataKey,
            AdditionalData = "{}",
            WorkRequestTypeId = EngineeringRequestTypeId
        });
        // One counter runs across both types, so every row gets a distinct id. With N work-order
        // statuses, manufacturing gets ids 1..N and engineering gets N+1..2N. Each row keeps the
        // shared status id and name.
        var statusId = 1;
        foreach (var typeId in new[] { WorkRequestTypeId, EngineeringRequestTypeId })
        {
            foreach (var status in StatusRows<WorkOrderStatus>())
            {
                context.Add(new WorkRequestTypeStatus { Id = statusId++, StatusId = status.Id, Name = status.Name, WorkRequestTypeId = typeId });
            }
        }

        // Only the manufacturing type gets a pipeline. Open can move to Completed or Cancelled,
        // Completed can return to Open, and the owner may edit while the request is New or Open.
        context.Add(new WorkRequestTypePipeline
        {
            Id = WorkRequestTypePipelineId,
            WorkRequestTypeId = WorkRequestTypeId,
            StatusUpdateBehaviors = new List<StatusUpdateBehavior>
            {
                new() { CurrentStatusId = WorkOrderStatus.OpenId, NextStatusIds = new List<int> { WorkOrderStatus.CompletedId, WorkOrderStatus.CancelledId } },
                new() { CurrentStatusId = WorkOrderStatus.CompletedId, NextStatusIds = new List<int> { WorkOrderStatus.OpenId } }
            },
            RequestUpdateBehaviors = new List<RequestUpdateBehavior>
            {
                new() { CurrentStatusId = WorkOrderStatus.NewId, OwnerCanEdit = true },
                new() { CurrentStatusId = WorkOrderStatus.OpenId, OwnerCanEdit = true }
            }
        });
        // Everything since the user save is written in this one save.
        context.SaveChanges();
    }

    /// <summary>An active user in <paramref name="tenant"/>, with the company's features and the given roles.</summary>
    private static void AddUser(ApplicationDbContext context, int id, string email, string firstName, string lastName,
        TenantBase tenant, CompanyFeatures features, params string[] roles)
    {
        context.Add(new User
        {
            Id = id,
            Email = email,
            FirstName = firstName,
            LastName = lastName,
            StatusId = UserStatus.Active,
            IsDisabled = false,
            ShouldCreateTimesheet = false
        });
        // Ties the email to its tenant, the company or a department, in the row keyed by email.
        context.Add(new UserDataHierarchical(email, tenant));
        context.Add(new FeaturesForUser(email, features));
        // Employee is always appended, so callers list only the extra roles.
        foreach (var role in roles.Append(nameof(Roles.Employee)))
        {
            context.Add(new UserToRole(email, role));
        }
    }
}
