/*
 * Links one work order to another as predecessor and successor.
 */
namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    public class WorkOrderDependency : Dependency<WorkOrder>
    {
    }
}
