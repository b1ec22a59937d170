/*
 * Shapes a timesheet as a tree. The timesheet holds projects, each project holds tasks, each task
 * holds shifts, and each shift holds records, one per date. The nodes hold entity types directly
 * rather than mapped view models. Every collection starts empty, so whatever builds the tree can
 * append without null checks.
 */
using System;
using System.Collections.Generic;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObject]
    public class TransformedTimesheetViewModel : BaseViewModel
    {
        public bool? IsRetroPay { get; set; }
        public User Owner { get; set; }
        public DateTime PayPeriodEndDate { get; set; }
        public DateTime PayPeriodStartDate { get; set; }
        public TimesheetStatus Status { get; set; }
        public int StatusId { get; set; }
        public DateTime? SubmittedOn { get; set; }
        public ICollection<TimesheetMessage> Messages { get; set; } = new List<TimesheetMessage>();
        public ICollection<TransformedTimesheetProjectViewModel> Projects { get; set; } = new List<TransformedTimesheetProjectViewModel>();
    }

    /// <summary>
    /// One project node, which holds the task nodes under that project.
    /// </summary>
    public class TransformedTimesheetProjectViewModel : BaseModel
    {
        public Project Project { get; set; }
        public ICollection<TransformedTiemsheetTaskViewModel> Tasks { get; set; } = new List<TransformedTiemsheetTaskViewModel>();
    }

    /// <summary>
    /// One task node, typed as BaseTask, which holds its records grouped by shift.
    /// </summary>
    public class TransformedTiemsheetTaskViewModel : BaseModel
    {
        public BaseTask Task { get; set; }
        public ICollection<TransformedTiemsheetShiftViewModel> Shifts { get; set; } = new List<TransformedTiemsheetShiftViewModel>();
    }

    /// <summary>
    /// Groups records under a single shift string.
    /// </summary>
    public class TransformedTiemsheetShiftViewModel : BaseModel
    {
        public string Shift { get; set; }
        public ICollection<TransformedTiemsheetRecordViewModel> Records { get; set; } = new List<TransformedTiemsheetRecordViewModel>();
    }

    /// <summary>
    /// One day's entry, where Record holds the TimesheetRecord for that Date.
    /// </summary>
    public class TransformedTiemsheetRecordViewModel : BaseModel
    {
        public DateTime Date { get; set; }
        public TimesheetRecord Record { get; set; }
    }
}
