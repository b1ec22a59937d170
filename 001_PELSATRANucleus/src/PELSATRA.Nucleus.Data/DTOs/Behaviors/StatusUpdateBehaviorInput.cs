/*
 * Holds a status id, a permission flag and a list of next status ids, which AutoMapper maps both
 * ways to the model and view model.
 */
using System.Collections.Generic;

using AutoMapper;

using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs
{
    [AutoMap(typeof(StatusUpdateBehavior), ReverseMap = true)]
    [AutoMap(typeof(StatusUpdateBehaviorViewModel), ReverseMap = true)]
    public class StatusUpdateBehaviorInput
    {
        public int CurrentStatusId { get; set; }
        public bool RequiresRequestModifierPermissions { get; set; }
        /// <summary>
        /// Starts empty rather than null, so callers can add ids directly.
        /// </summary>
        public ICollection<int> NextStatusIds { get; set; } = new List<int>();
    }
}
