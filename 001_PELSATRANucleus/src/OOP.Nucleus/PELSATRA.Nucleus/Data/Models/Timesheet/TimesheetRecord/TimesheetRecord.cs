/*
 * Timesheet line entry: hours logged on one date against one task within one timesheet, with a
 * shift code, status, charge number and attached notes. BaseTask and Timesheet both declare
 * cascade delete, so removing either removes its records.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.EFCore;
using Microsoft.EntityFrameworkCore;

namespace PELSATRA.Nucleus.Data.Models
{
    /// <summary>
    /// The unique index allows one record per date, task, timesheet and shift, so inserting a
    /// second record with the same four values fails at the database.
    /// </summary>
    [GraphQLObject]
    [GenerateController("api/TimesheetRecord", typeof(TimesheetRecordInput), typeof(TimesheetRecordViewModel))]
    [PostPermission(Permission = nameof(AppPermission.AccessAll))]
    [DeletePermission(Permission = nameof(AppPermission.AccessAll))]
    [Index(nameof(Date), nameof(TaskId), nameof(TimesheetId), nameof(Shift), IsUnique = true, Name = "IX_Date_TaskId_TimesheetId_Shift")]
    [GraphQLInputObject(nameof(TimesheetRecordInput))]
    public class TimesheetRecord : BaseAuditableModel
    {
        [Required]
        public DateTime Date { get; set; }
        [Required]
        public decimal RegularHours { get; set; }
        [System.ComponentModel.DefaultValue("FS")]
        public string Shift { get; set; }
        [ForeignKey("TaskId")]
        public BaseTask Task { get; set; }
        [Required]
        public int? TaskId { get; set; }
        [ForeignKey("TimesheetId")]
        public Timesheet Timesheet { get; set; }
        [Required]
        public int? TimesheetId { get; set; }
        [System.ComponentModel.DefaultValue(HubStatus.Active)]
        public int StatusId { get; set; }
        public string ChargeNumber { get; set; }
        [System.ComponentModel.DefaultValue(typeof(decimal), "0")]
        public decimal? OvertimeHours { get; set; } = 0.0M;
        public List<TimesheetRecordMessage> Notes { get; set; } = new List<TimesheetRecordMessage>();
    }
}
