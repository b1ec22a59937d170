/*
 * Maps a timesheet both ways through AutoMapper. It carries the pay period dates, status, optional
 * retro-pay flag and submission time, and nests the owner as a UserViewModel.
 */
using System;
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObject]
    [AutoMap(typeof(Timesheet), ReverseMap = true)]
    public class TimesheetViewModel : BaseViewModel
    {
        public bool? IsRetroPay { get; set; }
        public DateTime PayPeriodEndDate { get; set; }
        public DateTime PayPeriodStartDate { get; set; }
        public int StatusId { get; set; }
        public int OwnerId { get; set; }
        public UserViewModel Owner { get; set; }
        public DateTime? SubmittedOn { get; set; }
    }
}
