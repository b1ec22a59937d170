/*
 * Edit view model for a batch request, mapped both ways to BatchRequest, whose hour totals are
 * summed from its child work orders rather than stored.
 */
using AutoMapper;
using AutoMapper.Configuration.Annotations;
using System.ComponentModel.DataAnnotations;
using PELSATRA.Nucleus.Data.Models;
using System.Collections.Generic;
using System.Linq;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(BatchRequest), ReverseMap = true)]
    public class BatchRequestUpdateViewModel : WorkOrderUpdateViewModel
    {
        public BillingType BillingType { get; set; }
        public decimal? FixedPrice { get; set; }     
        public string RedirectChargeNumber { get; set; }
        public string ProjectLaborChargeNumberName { get; set; }
        public bool IsAccepted { get; set; }

        [Ignore()]
        [Display(Editable = false, Order = 6, GridSize = 4, Format = "N2")]
        public new decimal? HoursWorked { get => Children.Sum(x => x.HoursWorked); }

        [Ignore()]
        public decimal? BilledHours => STBilledHours + OTBilledHours;
        [Ignore()]
        public decimal? OTBilledHours { get => Children.Sum(t => t.OTBilledHours); }
        [Ignore()]
        public decimal? STBilledHours { get => Children.Sum(t => t.STBilledHours); }
        public ICollection<RequestSpecsViewModel> Requests { get; set; } = new List<RequestSpecsViewModel>();
        public ICollection<WorkOrderUpdateViewModel> Children { get; set; } = new List<WorkOrderUpdateViewModel>();

    }
}
