/*
 * Stores messages attached to a timesheet record in the TimesheetRecordMessages table, inheriting
 * content, owner and the item link from BaseMessage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/TimesheetRecordMessage", typeof(TimesheetRecordMessageInput), typeof(MessageViewModel))]
    [GraphQLObject]
    [Table("TimesheetRecordMessages")]
    public class TimesheetRecordMessage : BaseMessage<TimesheetRecord>, IMessageModel<TimesheetRecord>
    {
    }
}
