/*
 * Stores messages attached to a timesheet in the TimesheetMessages table. Content, owner and the
 * required item link all come from BaseMessage<Timesheet>.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/TimesheetMessage", typeof(TimesheetMessageInput), typeof(MessageViewModel))]
    [GraphQLInputObject("TimesheetMessageInput")]
    [GraphQLObject]
    [Table("TimesheetMessages")]
    public class TimesheetMessage : BaseMessage<Timesheet>, IMessageModel<Timesheet>
    {

    }
}
