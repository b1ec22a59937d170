/*
 * Read view model for a batch request, mapped both ways to BatchRequest, adding billing,
 * charge-number and acceptance fields to WorkOrderViewModel.
 */
using AutoMapper;
using System.ComponentModel.DataAnnotations;
using PELSATRA.Nucleus.Data.Models;
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(BatchRequest), ReverseMap = true)]
    public class BatchRequestViewModel : WorkOrderViewModel
    {
        /// <summary>
        /// The two charge-number properties below also carry Filterable, DataGridView and Display
        /// Order 6.
        /// </summary>
        [Filterable()]
        [DataGridView()]
        [Display(Order = 6)]
        public BillingType BillingType { get; set; }

        public decimal? FixedPrice { get; set; }

        [Filterable()]
        [DataGridView()]
        [Display(Name = "Fixed Price Charge Number", Order = 6)]
        public string RedirectChargeNumber { get; set; }
        public bool IsAccepted { get; set; }

        /// <summary>
        /// Only IsApproved carries SystemMessage; IsAccepted above it does not.
        /// </summary>
        [SystemMessage()]
        public bool IsApproved { get; set; }

        [Filterable()]
        [DataGridView()]
        [Display(Name = "Project ChargeNumber", Order = 6)]
        public string ProjectLaborChargeNumberName { get; set; }

        public ICollection<RequestSpecsViewModel> Requests { get; set; } = new List<RequestSpecsViewModel>();
    }
}
