/*
 * Links one work order task to another as predecessor and successor.
 */
namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    public class WorkOrderTaskDependency : Dependency<WorkOrderTask>
    {
    }
}
