/*
 * Holds a status id and three role edit flags, which AutoMapper maps both ways to and from the
 * RequestUpdateBehavior model and its view model by matching property names.
 */
using AutoMapper;

using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs
{
    [AutoMap(typeof(RequestUpdateBehavior), ReverseMap = true)]
    [AutoMap(typeof(RequestUpdateBehaviorViewModel), ReverseMap = true)]
    public class RequestUpdateBehaviorInput
    {
        public int CurrentStatusId { get; set; }
        public bool OwnerCanEdit { get; set; }
        public bool ProjectEngineerCanEdit { get; set; }
        public bool ProjectManagerCanEdit { get; set; }
    }
}
