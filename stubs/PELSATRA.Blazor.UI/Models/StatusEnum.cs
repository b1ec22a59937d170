// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): its older names of the work
// request statuses, with the ids of the project's WorkOrderStatus constants (the sibling pages test
// "completed" as CompletedId, or any id from 5000 on).
namespace PELSATRA.Blazor.UI.Models;

public enum StatusEnum
{
    AcknowledgedByRequestor = 5000,
    Completed = 5001
}
