/*
 * Entity models for projects, the costs of timesheet records, shipments, suppliers and their
 * lookup rows. Attributes on each class expose it to GraphQL, have ModelController routes
 * generated at the named api path, and declare its one-to-many and many-to-many links. Messages,
 * shipment items and supplier contacts are deleted with their parent. Status ids come from the
 * constants in Statuses.cs, and DefaultValue gives the starting status where one is declared.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models;

/// <summary>
/// Deleting a project cascades to its messages, while tags form a many-to-many link through
/// ProjectTag.Models.
/// </summary>
[GraphQLObject]
[GraphQLInputObject("ProjectInput")]
[GenerateController("api/Project", typeof(ProjectInput), typeof(ProjectViewModel))]
[HasManyWithOne(typeof(ProjectMessage), nameof(Messages), nameof(ProjectMessage.Item), Relationship.OneToMany, DeleteBehavior.Cascade)]
[HasManyWithMany(typeof(ProjectTag), nameof(Tags), nameof(ProjectTag.Models))]
public class Project : BaseOwnerModel
{
    [Required]
    public string Name { get; set; }
    /// <summary>The company the project is run for: <see cref="Constants.ProjectConstants.Viable"/> or <see cref="Constants.ProjectConstants.Siemens"/>.</summary>
    [UpdateNotAllowed]
    public string CompanyType { get; set; }
    public string CustomerName { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal? LaborBudget { get; set; }
    public decimal? ProcurementBudget { get; set; }
    public decimal? CustomerFunding { get; set; }
    public decimal? ProcurementSpent { get; set; }
    /// <summary>
    /// No OwnerId property is declared in this class, so the key named here comes from the base
    /// class or is kept by EF as a shadow property; the same holds for UpdatedById below.
    /// </summary>
    [ForeignKey("OwnerId")]
    public User Owner { get; set; }
    [ForeignKey("ProjectManagerId")]
    public User ProjectManager { get; set; }
    /// <summary>
    /// Manager and engineering lead ids are non-nullable, so every project needs both; the two
    /// charge numbers and the priority are nullable and may be left unset.
    /// </summary>
    public int ProjectManagerId { get; set; }
    [ForeignKey("EngineeringLeadId")]
    public User EngineeringLead { get; set; }
    public int EngineeringLeadId { get; set; }
    [ForeignKey("LaborChargeNumberId")]
    public ChargeNumber LaborChargeNumber { get; set; }
    public int? LaborChargeNumberId { get; set; }
    [ForeignKey("ProcurementChargeNumberId")]
    public ChargeNumber ProcurementChargeNumber { get; set; }
    public int? ProcurementChargeNumberId { get; set; }
    [ForeignKey("PriorityId")]
    public ProjectPriority Priority { get; set; }
    public int? PriorityId { get; set; }
    [ForeignKey("ProjectTemplateId")]
    public ProjectTemplate ProjectTemplate { get; set; }
    /// <summary>
    /// ProjectTemplateId is non-nullable, so every project names its template.
    /// </summary>
    public int ProjectTemplateId { get; set; }
    [ForeignKey("StatusId")]
    public ProjectStatus Status { get; set; }
    /// <summary>
    /// A new project starts Open (40), the status the client's project pickers list, unless the
    /// caller sets another.
    /// </summary>
    [DefaultValue(ProjectStatus.Open)]
    public int StatusId { get; set; }
    [ForeignKey("UpdatedById")]
    public User UpdatedBy { get; set; }
    [UpdateNotAllowed]
    public ICollection<ProjectMessage> Messages { get; set; } = new List<ProjectMessage>();
    public ICollection<ProjectTag> Tags { get; set; } = new List<ProjectTag>();
}

/// <summary>The kind of project; timesheet tasks and default tasks belong to a template.</summary>
[GraphQLObject]
public class ProjectTemplate : BaseAuditableModel
{
    [Required]
    public string Name { get; set; }
    public string CompanyType { get; set; }
}

[GraphQLObject]
public class ProjectPriority : BaseAuditableModel
{
    [Required]
    public string Name { get; set; }
}

/// <summary>The cost of a timesheet record to the project of its task.</summary>
[GraphQLObject]
[GraphQLInputObject("ProjectRecordInput")]
[GenerateController("api/ProjectRecord", typeof(ProjectRecordInput), typeof(ProjectRecordViewModel))]
public class ProjectRecord : BaseAuditableModel
{
    /// <summary>
    /// TaskId is nullable while TimesheetRecordId isn't, so a cost row always points at a timesheet
    /// record but may have no task.
    /// </summary>
    [ForeignKey("TaskId")]
    public BaseTask Task { get; set; }
    public int? TaskId { get; set; }
    [ForeignKey("TimesheetRecordId")]
    public TimesheetRecord TimesheetRecord { get; set; }
    public int TimesheetRecordId { get; set; }
    [ForeignKey("StatusId")]
    public ProjectRecordStatus Status { get; set; }
    /// <summary>
    /// A cost row starts Pending (10); the only other ProjectRecordStatus is Approved (20).
    /// </summary>
    [DefaultValue(ProjectRecordStatus.Pending)]
    public int StatusId { get; set; }
    public decimal LaborRate { get; set; }
    public decimal LaborOvertimeRate { get; set; }
}

/// <summary>
/// Items and messages are deleted with the shipment; files link through HubFile.Shipment with no
/// delete behavior named.
/// </summary>
[GraphQLObject]
[GraphQLInputObject("ShipmentInput")]
[GenerateController("api/Shipment", typeof(ShipmentInput), typeof(ShipmentViewModel))]
[HasManyWithOne(typeof(ShipmentItem), nameof(Items), nameof(ShipmentItem.Shipment), Relationship.OneToMany, DeleteBehavior.Cascade)]
[HasManyWithOne(typeof(ShipmentMessage), nameof(Messages), nameof(ShipmentMessage.Item), Relationship.OneToMany, DeleteBehavior.Cascade)]
[HasManyWithOne(typeof(HubFile), nameof(Files), nameof(HubFile.Shipment))]
public class Shipment : BaseOwnerModel
{
    public string TrackingNumber { get; set; }
    [DefaultValue(false)]
    public bool IsDelivered { get; set; }
    [ForeignKey("OwnerId")]
    public User Owner { get; set; }
    [ForeignKey("ProjectId")]
    public Project Project { get; set; }
    public int ProjectId { get; set; }
    [ForeignKey("StatusId")]
    public ShipmentStatus Status { get; set; }
    /// <summary>
    /// No DefaultValue is declared here, unlike on Project and ProjectRecord, so whoever creates
    /// the shipment sets its status: 10 AwaitingShipping, 20 Denied, 30 NeedsAttention or 40
    /// Shipped.
    /// </summary>
    public int StatusId { get; set; }
    [ForeignKey("UpdatedById")]
    public User UpdatedBy { get; set; }
    public ICollection<ShipmentItem> Items { get; set; } = new List<ShipmentItem>();
    public ICollection<HubFile> Files { get; set; } = new List<HubFile>();
    [UpdateNotAllowed]
    public ICollection<ShipmentMessage> Messages { get; set; } = new List<ShipmentMessage>();
}

/// <summary>
/// Only the link to its shipment is declared; items are owned by the shipment and deleted with it.
/// </summary>
[GraphQLObject]
public class ShipmentItem : BaseAuditableModel
{
    [ForeignKey("ShipmentId")]
    public Shipment Shipment { get; set; }
    public int ShipmentId { get; set; }
}

/// <summary>
/// Contacts are deleted with the supplier; files hang off HubFile.Supplier, as they do for
/// shipments.
/// </summary>
[GraphQLObject]
[GraphQLInputObject("SupplierInput")]
[GenerateController("api/Supplier", typeof(SupplierInput), typeof(SupplierViewModel))]
[HasManyWithOne(typeof(SupplierContact), nameof(Contacts), nameof(SupplierContact.Supplier), Relationship.OneToMany, DeleteBehavior.Cascade)]
[HasManyWithOne(typeof(HubFile), nameof(Files), nameof(HubFile.Supplier))]
public class Supplier : BaseAuditableModel
{
    [Required]
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Country { get; set; }
    [ForeignKey("PurchasingTypeId")]
    public PurchasingType PurchasingType { get; set; }
    /// <summary>
    /// The purchasing type is optional; its ids are named in PurchasingTypeConstants.
    /// </summary>
    public int? PurchasingTypeId { get; set; }
    [ForeignKey("UpdatedById")]
    public User UpdatedBy { get; set; }
    public ICollection<SupplierContact> Contacts { get; set; } = new List<SupplierContact>();
    public ICollection<HubFile> Files { get; set; } = new List<HubFile>();
}

[GraphQLObject]
public class SupplierContact : BaseAuditableModel
{
    [ForeignKey("SupplierId")]
    public Supplier Supplier { get; set; }
    /// <summary>
    /// A contact always belongs to exactly one supplier, since SupplierId is non-nullable.
    /// </summary>
    public int SupplierId { get; set; }
}

/// <summary>The purchase-order kinds of a charge number (ids in <see cref="Constants.PurchaseOrderTypeConstants"/>).</summary>
[GraphQLObject]
public class PurchaseOrderType : BaseAuditableModel
{
    [Required]
    public string Name { get; set; }
}

/// <summary>How an order is bought (ids in <see cref="Constants.PurchasingTypeConstants"/>).</summary>
[GraphQLObject]
public class PurchasingType : BaseAuditableModel
{
    [Required]
    public string Name { get; set; }
    /// <summary>
    /// CompanyType is a plain string, as on Project and ProjectTemplate, not a foreign key.
    /// </summary>
    public string CompanyType { get; set; }
}
