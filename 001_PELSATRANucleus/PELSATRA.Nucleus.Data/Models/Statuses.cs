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
}

public class OrderStatus : BaseStatus<OrderStatus>
{
    public const int Pending = 10;
    public const int Denied = 20;
    public const int NeedsAttention = 30;
    public const int Approved = 40;
    public const int CheckedOut = 50;
    public const int Purchased = 60;
    public const int Invoiced = 70;
    public const int AwaitingApproval = 80;
    public const int AwaitingPurchase = 90;
    public const int Rejected = 100;
}

public class TimesheetStatus : BaseStatus<TimesheetStatus>
{
    public const int PendingSubmission = 10;
    public const int NeedsAttention = 20;
    public const int AwaitingApproval = 30;
    public const int Approved = 40;
    public const int Locked = 50;
}

public class ProjectStatus : BaseStatus<ProjectStatus>
{
    public const int Open = 10;
    public const int OnHold = 20;
    public const int Cancelled = 30;
    public const int Completed = 40;
}

public class ProjectRecordStatus : BaseStatus<ProjectRecordStatus>
{
    public const int Pending = 10;
    public const int Approved = 20;
}

public class ShipmentStatus : BaseStatus<ShipmentStatus>
{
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

/// <summary>The statuses the shipment rules move through.</summary>
public enum SYSTEM_STATUS
{
    SUBMITTED = 10,
    DRAFT = 20,
    DENIED = 30,
    AWAITING_SHIPMENT = 35
}

/// <summary>The kinds of work request, as stored in <see cref="WorkOrder.RequestType"/>.</summary>
public enum EWorkRequest
{
    WorkOrder,
    BatchRequest
}
