using System.Reflection;

namespace PELSATRA.Nucleus.Data.Models;

/// <summary>A status row; the subclasses name their ids as constants.</summary>
public abstract class BaseStatus<TStatus> : BaseModel where TStatus : BaseStatus<TStatus>
{
    public string Name { get; set; }

    /// <summary>The name of the constant of <typeparamref name="TStatus"/> whose value is <paramref name="id"/> ("Id" left off).</summary>
    public static string StatusIdToName(int id)
    {
        var field = typeof(TStatus)
            .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
            .FirstOrDefault(f => f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue()! == id);
        return field == null ? id.ToString() : field.Name.Replace("Id", "");
    }
}

/// <summary>Statuses of work requests and tasks; each request type names its own statuses with these ids.</summary>
public class WorkOrderStatus : BaseStatus<WorkOrderStatus>
{
    public const int NewId = 1;
    public const int PendingAcceptanceId = 2;
    public const int PendingApprovalId = 3;
    public const int OpenId = 10;
    public const int MarkId = 5000;
    public const int CompletedId = 5001;
    public const int DeniedId = 6000;
    public const int CancelledId = 6001;

    // The statuses a task can be given: the client lists the constants without "Id" and reads each one's "...Id" value
    // (Mark only marks where the kept statuses start).
    public const string New = nameof(New);
    public const string PendingAcceptance = nameof(PendingAcceptance);
    public const string PendingApproval = nameof(PendingApproval);
    public const string Open = nameof(Open);
    public const string Completed = nameof(Completed);
    public const string Denied = nameof(Denied);
    public const string Cancelled = nameof(Cancelled);
}

/// <summary>
/// An order is drafted in NeedsAttention (its [DefaultValue]; only there may the requestor add items), sent for
/// approval (Pending), Approved or Denied, checked out by a purchaser, Purchased, then Invoiced.
/// AwaitingApproval, AwaitingPurchase and Rejected are the earlier names of Pending, CheckedOut and Denied,
/// which the rules still use (Purchased moves an order back to AwaitingApproval or on to AwaitingPurchase).
/// </summary>
public class OrderStatus : BaseStatus<OrderStatus>
{
    public const int Pending = 10;
    public const int Denied = 20;
    public const int NeedsAttention = 30;
    public const int Approved = 40;
    public const int CheckedOut = 50;
    public const int Purchased = 60;
    public const int Invoiced = 70;
    public const int AwaitingApproval = Pending;
    public const int AwaitingPurchase = CheckedOut;
    public const int Rejected = Denied;
}

public class TimesheetStatus : BaseStatus<TimesheetStatus>
{
    public const int PendingSubmission = 10;
    public const int NeedsAttention = 20;
    public const int AwaitingApproval = 30;
    public const int Approved = 40;
    public const int Locked = 50;
}

/// <summary>The client's project pickers offer the projects whose status is 40: the open ones.</summary>
public class ProjectStatus : BaseStatus<ProjectStatus>
{
    public const int Open = 40;
    public const int OnHold = 20;
    public const int Cancelled = 30;
    public const int Completed = 50;
}

public class ProjectRecordStatus : BaseStatus<ProjectRecordStatus>
{
    public const int Pending = 10;
    public const int Approved = 20;
}

/// <summary>A shipment awaits shipping, then is Shipped, Denied, or sent back to its owner (NeedsAttention).</summary>
public class ShipmentStatus : BaseStatus<ShipmentStatus>
{
    public const int AwaitingShipping = 10;
    public const int Denied = 20;
    public const int NeedsAttention = 30;
    public const int Shipped = 40;
}

public class UserStatus : BaseStatus<UserStatus>
{
    public const int Active = 10;
    public const int TemporarilyDisabled = 20;
    /// <summary>A user provisioned at their first sign-in, not yet made active.</summary>
    public const int New = 30;
}

public static class HubStatus
{
    public const int Active = 30;
}

/// <summary>
/// The names the shipment rules give the shipment statuses: each rule class is named after the status it
/// governs (AwaitingShipping reads SUBMITTED, Denied reads DRAFT, NeedsAttention reads DENIED), and
/// AWAITING_SHIPMENT is where a shipper sends a submitted shipment on: Shipped.
/// </summary>
public enum SYSTEM_STATUS
{
    SUBMITTED = ShipmentStatus.AwaitingShipping,
    DRAFT = ShipmentStatus.Denied,
    DENIED = ShipmentStatus.NeedsAttention,
    AWAITING_SHIPMENT = ShipmentStatus.Shipped
}

/// <summary>The kinds of work request, as stored in <see cref="WorkOrder.RequestType"/>.</summary>
public enum EWorkRequest
{
    WorkOrder,
    BatchRequest
}
