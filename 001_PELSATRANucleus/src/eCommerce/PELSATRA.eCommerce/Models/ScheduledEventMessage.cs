/*
 * Stores messages attached to a scheduled event in the ScheduledEventMessages table. Content,
 * owner and the required item link all come from BaseMessage<ScheduledEvent>.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models.Scheduling;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/ScheduledEventMessage", typeof(ScheduledEventMessageInput), typeof(MessageViewModel))]
    [GraphQLObject]
    [Table("ScheduledEventMessages")]
    public class ScheduledEventMessage : BaseMessage<ScheduledEvent>, IMessageModel<ScheduledEvent>
    {
    }
}
