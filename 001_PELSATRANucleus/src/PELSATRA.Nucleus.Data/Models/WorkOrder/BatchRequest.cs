/*
 * Batch request: a WorkOrder subtype stored under the RequestType discriminator, carrying billing
 * type, optional fixed price, redirect charge number, approval and acceptance flags and a list of
 * RequestSpecs. AutoMap with ReverseMap lets AutoMapper convert between it and WorkOrder in both
 * directions.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.EFCore;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/BatchRequest", typeof(BatchRequestInput), typeof(BatchRequestUpdateViewModel))]
    [AutoMap(typeof(WorkOrder), ReverseMap = true)]
    public class BatchRequest : WorkOrder
    {        
        public BillingType BillingType { get; set; }

        public decimal? FixedPrice { get; set; }

        public string RedirectChargeNumber { get; set; }

        [System.ComponentModel.DefaultValue(false)]
        public bool IsAccepted { get; set; }
        public bool IsApproved { get; set; }
        public ICollection<RequestSpecs> Requests { get; set; } = new List<RequestSpecs>();
    }

    /// <summary>
    /// Specification for one request inside a batch; it holds both assignee ids and assignee view
    /// models.
    /// </summary>
    public class RequestSpecs
    {
        public string Name { get; set; }
        public string AdditionalData { get; set; }

        public DateTime? DueDate { get; set; }

        public ICollection<string> LanLinks { get; set; } = new List<string>();

        public ICollection<int> AssigneesIds { get; set; } = new List<int>();

        public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();
    }
}
