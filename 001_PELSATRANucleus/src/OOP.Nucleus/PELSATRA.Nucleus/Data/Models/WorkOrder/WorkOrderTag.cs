/*
 * Tag entity for work orders, stored in WorkOrderTags; WorkOrder maps its Tags to this type's
 * Models as many-to-many.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkOrderTag", typeof(WorkOrderTagInput), typeof(WorkOrderTagViewModel))]
    [Table("WorkOrderTags")]
    public class WorkOrderTag : BaseTag<WorkOrder>
    {

    }
}
