/*
 * Carries one request specification, mapped both ways to the RequestSpecs model, with its name,
 * extra data, optional due date, links and assignees.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using System;
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(RequestSpecs), ReverseMap = true)]
    public class RequestSpecsViewModel
    {     
        public string Name { get; set; }        
        public string AdditionalData { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Collections start as empty lists, not null, so callers can add items without a null
        /// check.
        /// </summary>
        public ICollection<string> LanLinks { get; set; } = new List<string>();        
        public ICollection<int> AssigneesIds { get; set; } = new List<int>();
        public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();
    }
}
