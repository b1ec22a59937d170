/*
 * Stores messages attached to a work order task in the WorkOrderTaskMessages table, inheriting
 * content, owner and the item link.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/WorkOrderTaskMessage", typeof(WorkOrderTaskMessageInput), typeof(MessageViewModel))]
    [GraphQLObject]
    [Table("WorkOrderTaskMessages")]
    public class WorkOrderTaskMessage : BaseMessage<WorkOrderTask>, IMessageModel<WorkOrderTask>
    {
    }
}
