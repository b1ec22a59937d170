/*
 * Email request types for timesheet reminders, work orders and bug reports, each adding its own
 * fields on top of EmailServiceRequest.
 */
using PELSATRA.Nucleus.Data.ViewModels;
using System;


namespace PELSATRA.Nucleus.Services
{
    public class EmailTimesheetRequest : EmailServiceRequest
    {

        public DateOnly DueDate { get; set; }
        /// <summary>
        /// Defaults to 23:59 when the caller sets only DueDate.
        /// </summary>
        public TimeOnly DueTime { get; set; } = new TimeOnly(23, 59);
    }

    public class EmailWorkOrderRequest : EmailServiceRequest
    {

        public string Name { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Optional, unlike StartDate, which always has a value.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string Type { get; set; }
        public DateTime StartDate { get; set; }
        public string Message { get; set; }
    }

    public class EmailBugRequest : EmailServiceRequest
    {
        public UserViewModel Reporter { get; set; }
        public string Message { get; set; }

    }
    
}
