/*
 * Maps a timesheet record both ways with TimesheetRecord through AutoMapper. It carries the date,
 * hours, shift, status, and optional task and timesheet links.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMap(typeof(TimesheetRecord), ReverseMap = true)]
    public class TimesheetRecordViewModel : BaseViewModel
    {
        public DateTime Date { get; set; }
        public decimal RegularHours { get; set; }
        public decimal? OvertimeHours { get; set; }
        public string Shift { get; set; }
        public int? TaskId { get; set; }
        public int? TimesheetId { get; set; }
        public TimesheetViewModel Timesheet { get; set; }
        public int StatusId { get; set; }
        /// <summary>
        /// Notes starts as an empty list, so callers can add to it without checking for null.
        /// </summary>
        public List<MessageViewModel> Notes { get; set; } = new List<MessageViewModel>();
    }
}
