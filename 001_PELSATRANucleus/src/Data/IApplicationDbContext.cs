/*
 * Exposes the application's Entity Framework Core tables as DbSet properties on top of the shared
 * IDbContext contract, so services can query and change entities through this interface and not
 * through a concrete context. Each property is one table for one entity type, covering orders,
 * projects, shipments, suppliers, tasks, work orders, timesheets, files, users and their status
 * lookups.
 */
using Microsoft.EntityFrameworkCore;
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data;

/// <summary>
/// Every set is settable as well as readable, so an implementation has to supply both accessors for
/// each one.
/// </summary>
public interface IApplicationDbContext : IDbContext
{
    DbSet<ChargeNumber> ChargeNumbers { get; set; }
    DbSet<OrderInvoiceItem> OrderInvoiceItems { get; set; }
    DbSet<OrderInvoice> OrderInvoices { get; set; }
    DbSet<OrderItem> OrderItems { get; set; }
    DbSet<OrderPaymentMethod> OrderPaymentMethods { get; set; }
    DbSet<Order> Orders { get; set; }
    DbSet<ProjectPriority> ProjectPriorities { get; set; }
    DbSet<ProjectRecord> ProjectRecords { get; set; }
    DbSet<Project> Projects { get; set; }
    DbSet<ProjectTag> ProjectTags { get; set; }
    DbSet<ProjectTemplate> ProjectTemplates { get; set; }
    /// <summary>
    /// Unlike its neighbours, this property name is singular, so code must refer to it as
    /// PurchaseOrderType.
    /// </summary>
    DbSet<PurchaseOrderType> PurchaseOrderType { get; set; }
    DbSet<PurchasingType> PurchasingTypes { get; set; }
    DbSet<ShipmentItem> ShipmentItems { get; set; }
    DbSet<Shipment> Shipments { get; set; }
    DbSet<SupplierContact> SupplierContacts { get; set; }
    DbSet<Supplier> Suppliers { get; set; }
    DbSet<LaborRate> LaborRates { get; set; }
    DbSet<Dependency> Dependencies { get; set; }
    /// <summary>
    /// The property name differs from its element type: task queries go through Tasks, which is
    /// typed as BaseTask.
    /// </summary>
    DbSet<BaseTask> Tasks { get; set; }
    DbSet<WorkOrderPriority> WorkOrderPriorities { get; set; }
    DbSet<WorkOrder> WorkOrders { get; set; }
    DbSet<WorkOrderTag> WorkOrderTags { get; set; }
    DbSet<DefaultTask> DefaultTasks { get; set; }
    DbSet<TimesheetRecord> TimesheetRecords { get; set; }
    DbSet<Timesheet> Timesheets { get; set; }
    /// <summary>
    /// HubFile entities are reached through the property named Files.
    /// </summary>
    DbSet<HubFile> Files { get; set; }
    DbSet<OrderStatus> OrderStatuses { get; set; }
    DbSet<ProjectRecordStatus> ProjectRecordStatuses { get; set; }
    DbSet<ProjectStatus> ProjectStatuses { get; set; }
    DbSet<ShipmentStatus> ShipmentStatuses { get; set; }
    DbSet<TimesheetStatus> TimesheetStatuses { get; set; }
    DbSet<User> Users { get; set; }
    DbSet<UserStatus> UserStatuses { get; set; }
    DbSet<WorkOrderStatus> WorkOrderStatuses { get; set; }
}
