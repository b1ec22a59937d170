/*
 * Input shapes for timesheets, their records and their tasks, each mapped both ways by AutoMapper
 * to its entity, and the record input to its view model too. Defaults fill in what a caller leaves
 * out. A new timesheet starts in PendingSubmission and is not retro pay. A new record starts with
 * no overtime, the first shift and HubStatus.Active.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs;

[AutoMap(typeof(Timesheet), ReverseMap = true)]
public class TimesheetCreateInput
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public DateTime PayPeriodStartDate { get; set; }
    public DateTime PayPeriodEndDate { get; set; }
    /// <summary>
    /// An explicit null sent by the caller replaces the false default, since the property is
    /// nullable.
    /// </summary>
    public bool? IsRetroPay { get; set; } = false;
    /// <summary>
    /// PendingSubmission is 10, the lowest TimesheetStatus value.
    /// </summary>
    public int StatusId { get; set; } = TimesheetStatus.PendingSubmission;
}

[AutoMap(typeof(Timesheet), ReverseMap = true)]
public class TimesheetUpdateInput
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public DateTime PayPeriodStartDate { get; set; }
    public DateTime PayPeriodEndDate { get; set; }
    public int StatusId { get; set; }
    public DateTime? SubmittedOn { get; set; }
}

[AutoMap(typeof(TimesheetRecord), ReverseMap = true)]
[AutoMap(typeof(TimesheetRecordViewModel), ReverseMap = true)]
public class TimesheetRecordInput
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public decimal RegularHours { get; set; }
    public decimal? OvertimeHours { get; set; } = 0.0M;
    public string Shift { get; set; } = Models.Constants.TimesheetShiftConstants.FirstShift;
    public int? TaskId { get; set; }
    public int? TimesheetId { get; set; }
    /// <summary>
    /// Records take their status from HubStatus, where Active is 30, not from TimesheetStatus, so
    /// 30 here doesn't mean AwaitingApproval.
    /// </summary>
    public int StatusId { get; set; } = HubStatus.Active;
}

[AutoMap(typeof(TimesheetTask), ReverseMap = true)]
public class TimesheetTaskInput
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int ProjectId { get; set; }
    public int ProjectTemplateId { get; set; }
}
