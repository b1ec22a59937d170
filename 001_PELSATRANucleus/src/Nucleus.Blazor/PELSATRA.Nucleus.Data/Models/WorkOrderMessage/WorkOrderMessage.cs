/*
 * Stores messages attached to a work order in the WorkOrderMessages table, inheriting content,
 * owner and the item link.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/WorkOrderMessage", typeof(WorkOrderMessageInput), typeof(MessageViewModel))]
    [GraphQLObject]
    [Table("WorkOrderMessages")]
    public class WorkOrderMessage : BaseMessage<WorkOrder>, IMessageModel<WorkOrder>
    {
    }
}
