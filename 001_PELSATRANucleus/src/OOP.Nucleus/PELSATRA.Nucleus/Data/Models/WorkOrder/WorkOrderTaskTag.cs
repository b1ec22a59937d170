/*
 * Tag entity for work order tasks, stored in WorkOrderTaskTags; WorkOrderTask maps its Tags to
 * this type's Models as many-to-many.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkOrderTaskTag", typeof(WorkOrderTaskTagInput), typeof(WorkOrderTaskTagViewModel))]
    [Table("WorkOrderTaskTags")]
    public class WorkOrderTaskTag : BaseTag<WorkOrderTask>
    {

    }
}
