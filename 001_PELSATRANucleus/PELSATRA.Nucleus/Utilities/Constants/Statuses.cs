namespace PELSATRA.Nucleus.Utilities.Constants;

/// <summary>The order statuses in which the invoice rules let invoices change.</summary>
public static class Statuses
{
    public const int NeedsAttention = OrderStatus.NeedsAttention;
    public const int Open = OrderStatus.Purchased;
    public const int BudgetAvailable = OrderStatus.Invoiced;
}
