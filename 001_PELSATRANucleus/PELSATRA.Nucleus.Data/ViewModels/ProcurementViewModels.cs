/*
 * View models for orders and their items and invoices, payment methods, charge numbers, projects,
 * project costs, shipments and suppliers. AutoMapper maps each one both ways to its entity and,
 * for most, to its input as well. Names such as OwnerFirstName, ProjectName or TimesheetRecordDate
 * are filled by AutoMapper's flattening from the entity's navigations (Owner.FirstName,
 * Project.Name, TimesheetRecord.Date). They stay null or default when that navigation wasn't
 * loaded. An order carries its items, invoices and messages as nested view models.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels;

[GraphQLObject]
[AutoMap(typeof(Order), ReverseMap = true)]
[AutoMap(typeof(OrderInput), ReverseMap = true)]
public class OrderViewModel : BaseViewModel
{
    public string Name { get; set; }
    public int OwnerId { get; set; }
    /// <summary>
    /// These two, together with ProjectName and SupplierName, are filled by flattening
    /// Owner.FirstName, Owner.LastName, Project.Name and Supplier.Name of the order.
    /// </summary>
    public string OwnerFirstName { get; set; }
    public string OwnerLastName { get; set; }
    public int ProjectId { get; set; }
    public string ProjectName { get; set; }
    public int SupplierId { get; set; }
    public string SupplierName { get; set; }
    public int StatusId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ExpectedOn { get; set; }
    public DateTime? DeliveredOn { get; set; }
    public bool? IsDelivered { get; set; }
    public int? ApproverId { get; set; }
    public DateTime? ApprovedOn { get; set; }
    public int? PurchaserId { get; set; }
    public DateTime? PurchasedOn { get; set; }
    public int? PurchasingTypeId { get; set; }
    public int? PaymentMethodId { get; set; }
    public string Street1 { get; set; }
    public string Street2 { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string Zip { get; set; }
    public string Country { get; set; }
    public bool? IsArchived { get; set; }
    /// <summary>
    /// The nested lists start empty, so an order built by hand has no null collections; each
    /// element maps through its own AutoMap attribute.
    /// </summary>
    public ICollection<OrderItemViewModel> Items { get; set; } = new List<OrderItemViewModel>();
    public ICollection<OrderInvoiceViewModel> Invoices { get; set; } = new List<OrderInvoiceViewModel>();
    public ICollection<MessageViewModel> Messages { get; set; } = new List<MessageViewModel>();
}

[AutoMap(typeof(OrderItem), ReverseMap = true)]
[AutoMap(typeof(OrderItemInput), ReverseMap = true)]
public class OrderItemViewModel : BaseViewModel
{
    public int? OrderId { get; set; }
    public string Description { get; set; }
    public string PartNumber { get; set; }
    public string LinkToItem { get; set; }
    public decimal Cost { get; set; }
    public int Quantity { get; set; }
}

[AutoMap(typeof(OrderInvoice), ReverseMap = true)]
[AutoMap(typeof(OrderInvoiceInput), ReverseMap = true)]
public class OrderInvoiceViewModel : BaseViewModel
{
    public int OrderId { get; set; }
    public int FileId { get; set; }
    public DateTime InvoicedOn { get; set; }
    public decimal InvoiceTotal { get; set; }
    /// <summary>
    /// An invoice carries its items, and each of them gives an item id and a quantity.
    /// </summary>
    public ICollection<OrderInvoiceItemViewModel> InvoiceItems { get; set; } = new List<OrderInvoiceItemViewModel>();
}

[AutoMap(typeof(OrderInvoiceItem), ReverseMap = true)]
public class OrderInvoiceItemViewModel : BaseViewModel
{
    public int? InvoiceId { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
}

[AutoMap(typeof(OrderPaymentMethod), ReverseMap = true)]
public class OrderPaymentMethodViewModel : BaseViewModel
{
    public string Name { get; set; }
    public string CompanyType { get; set; }
}

[GraphQLObject]
[AutoMap(typeof(ChargeNumber), ReverseMap = true)]
[AutoMap(typeof(ChargeNumberInput), ReverseMap = true)]
public class ChargeNumberViewModel : BaseViewModel
{
    public string Name { get; set; }
    public int OwnerId { get; set; }
    /// <summary>
    /// A charge number holds two PurchaseOrderType ids, one per company type, and both are
    /// non-nullable.
    /// </summary>
    public int SiemensPurchaseOrderTypeId { get; set; }
    public int ViablePurchaseOrderTypeId { get; set; }
    public DateTime CreatedOn { get; set; }
}

[GraphQLObject]
[AutoMap(typeof(Project), ReverseMap = true)]
[AutoMap(typeof(ProjectInput), ReverseMap = true)]
public class ProjectViewModel : BaseViewModel
{
    public string Name { get; set; }
    public string CompanyType { get; set; }
    public string CustomerName { get; set; }
    public DateTime? DueDate { get; set; }
    public int OwnerId { get; set; }
    public int ProjectManagerId { get; set; }
    public int EngineeringLeadId { get; set; }
    public int? LaborChargeNumberId { get; set; }
    /// <summary>
    /// Flattened from LaborChargeNumber.Name; null when the project has no labor charge number or
    /// it wasn't loaded.
    /// </summary>
    public string LaborChargeNumberName { get; set; }
    public int ProjectTemplateId { get; set; }
    public int StatusId { get; set; }
    public DateTime CreatedOn { get; set; }
    public bool? IsArchived { get; set; }
    /// <summary>
    /// Any control that formats this view model as text shows the project name.
    /// </summary>
    public override string ToString() => Name;
}

[AutoMap(typeof(ProjectRecord), ReverseMap = true)]
[AutoMap(typeof(ProjectRecordInput), ReverseMap = true)]
public class ProjectRecordViewModel : BaseViewModel
{
    public int? TaskId { get; set; }
    public int TimesheetRecordId { get; set; }
    /// <summary>
    /// Flattened from TimesheetRecord.Date, so a cost row carries the date of its timesheet record.
    /// </summary>
    public DateTime TimesheetRecordDate { get; set; }
    public int StatusId { get; set; }
    public decimal LaborRate { get; set; }
    public decimal LaborOvertimeRate { get; set; }
}

/// <summary>
/// Unlike the order, charge number and project view models, this one isn't marked as a GraphQL
/// object.
/// </summary>
[AutoMap(typeof(Shipment), ReverseMap = true)]
[AutoMap(typeof(ShipmentInput), ReverseMap = true)]
public class ShipmentViewModel : BaseViewModel
{
    public int OwnerId { get; set; }
    public int ProjectId { get; set; }
    public int StatusId { get; set; }
    public bool IsDelivered { get; set; }
    public string TrackingNumber { get; set; }
    public bool? IsArchived { get; set; }
}

[AutoMap(typeof(Supplier), ReverseMap = true)]
[AutoMap(typeof(SupplierInput), ReverseMap = true)]
public class SupplierViewModel : BaseViewModel
{
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Country { get; set; }
    /// <summary>
    /// PurchasingTypeId stays nullable here, as it is on Supplier.
    /// </summary>
    public int? PurchasingTypeId { get; set; }
    public DateTime CreatedOn { get; set; }
}
