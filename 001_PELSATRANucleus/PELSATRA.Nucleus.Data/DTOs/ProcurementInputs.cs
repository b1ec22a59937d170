/*
 * Input shapes for orders, order items, invoices and their lines, payment methods, charge numbers,
 * projects, project records, shipments and suppliers, mapped by AutoMapper. Most use [AutoMap]
 * with ReverseMap, so same-named members are copied both to and from the model. Shipments instead
 * use ShipmentInputProfile, whose per-member condition copies only values that are set, so a
 * partial input leaves the rest of a stored shipment as it was.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs;

[AutoMap(typeof(Order), ReverseMap = true)]
public class OrderInput
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int OwnerId { get; set; }
    public int ProjectId { get; set; }
    public int SupplierId { get; set; }
    public int StatusId { get; set; }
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
    /// <summary>
    /// Street2 starts as an empty string, so an order input that never sets it maps "" rather than
    /// null onto the order.
    /// </summary>
    public string Street2 { get; set; } = "";
    public string City { get; set; }
    public string State { get; set; }
    public string Zip { get; set; }
    public string Country { get; set; }
    /// <summary>
    /// The archive and delete flags start false, so a new order is neither archived nor deleted
    /// unless the input says so.
    /// </summary>
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
}

[AutoMap(typeof(OrderItem), ReverseMap = true)]
public class OrderItemInput
{
    public int Id { get; set; }
    public int? OrderId { get; set; }
    public string Description { get; set; }
    public string PartNumber { get; set; } = "";
    public string LinkToItem { get; set; } = "";
    public decimal Cost { get; set; }
    public int Quantity { get; set; }
}

[AutoMap(typeof(OrderInvoice), ReverseMap = true)]
public class OrderInvoiceInput
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public int FileId { get; set; }
    public DateTime InvoicedOn { get; set; }
    public decimal InvoiceTotal { get; set; }
}

[AutoMap(typeof(OrderInvoiceItem), ReverseMap = true)]
public class OrderInvoiceItemCreateInput
{
    public int Id { get; set; }
    public int? InvoiceId { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
}

[AutoMap(typeof(OrderInvoiceItem), ReverseMap = true)]
public class OrderInvoiceItemUpdateInput
{
    public int Id { get; set; }
    public int? InvoiceId { get; set; }
    public int Quantity { get; set; }
}

[AutoMap(typeof(OrderPaymentMethod), ReverseMap = true)]
public class OrderPaymentMethodCreateInput
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string CompanyType { get; set; }
}

[AutoMap(typeof(ChargeNumber), ReverseMap = true)]
public class ChargeNumberInput
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int OwnerId { get; set; }
    public int SiemensPurchaseOrderTypeId { get; set; }
    public int ViablePurchaseOrderTypeId { get; set; }
}

[AutoMap(typeof(Project), ReverseMap = true)]
public class ProjectInput
{
    /// <summary>
    /// As with orders, IsArchived and IsDeleted start false for a new project, and the nullable
    /// budgets and charge numbers may be left empty.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
    public string CompanyType { get; set; }
    public string CustomerName { get; set; }
    public DateTime? DueDate { get; set; }
    public int OwnerId { get; set; }
    public int ProjectManagerId { get; set; }
    public int EngineeringLeadId { get; set; }
    public int? LaborChargeNumberId { get; set; }
    public int? ProcurementChargeNumberId { get; set; }
    public int? PriorityId { get; set; }
    public int ProjectTemplateId { get; set; }
    public int StatusId { get; set; }
    public decimal? LaborBudget { get; set; }
    public decimal? ProcurementBudget { get; set; }
    public decimal? CustomerFunding { get; set; }
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
}

[AutoMap(typeof(ProjectRecord), ReverseMap = true)]
public class ProjectRecordInput
{
    public int Id { get; set; }
    public int? TaskId { get; set; }
    public int TimesheetRecordId { get; set; }
    public int StatusId { get; set; }
}

/// <summary>Sets only the members it carries (see <see cref="ShipmentInputProfile"/>).</summary>
public class ShipmentInput
{
    /// <summary>
    /// StatusId and IsDelivered are not nullable. Under the profile's condition, a status of 0 or
    /// IsDelivered false counts as unset and leaves the shipment's value unchanged.
    /// </summary>
    public int Id { get; set; }
    public int? OwnerId { get; set; }
    public int? ProjectId { get; set; }
    public int StatusId { get; set; }
    public bool IsDelivered { get; set; }
    public string TrackingNumber { get; set; }
    public bool? IsArchived { get; set; }
    public bool? IsDeleted { get; set; }
}

/// <summary>
/// A shipment input changes only the members it carries (not null, not 0 or false): the Shipped rule clears every
/// member of the input but the delivery and the tracking number, to keep the rest of a shipped shipment as it is.
/// </summary>
public class ShipmentInputProfile : Profile
{
    public ShipmentInputProfile()
    {
        // The condition checks each source value. Null, 0, false or any other default of a value
        // type is skipped. For example, an input holding only StatusId 3 changes just the status,
        // and an Id of 0 never overwrites the shipment's id.
        CreateMap<ShipmentInput, Shipment>().ForAllMembers(member => member.Condition((_, _, value) => !IsUnset(value)));
        // The reverse map has no condition, so every member is copied from the shipment into the
        // input.
        CreateMap<Shipment, ShipmentInput>();
    }

    /// <summary>
    /// A value is unset when it is null or equals a fresh default of its own type. A bool? holding
    /// false boxes to false and is skipped. Strings are never value types, so an empty tracking
    /// number is still copied.
    /// </summary>
    private static bool IsUnset(object? value) =>
        value == null || value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType()));
}

[AutoMap(typeof(Supplier), ReverseMap = true)]
public class SupplierInput
{
    /// <summary>
    /// IsArchived and IsDeleted again start false, so a new supplier starts neither archived nor
    /// deleted.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Country { get; set; }
    public int? PurchasingTypeId { get; set; }
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
}
