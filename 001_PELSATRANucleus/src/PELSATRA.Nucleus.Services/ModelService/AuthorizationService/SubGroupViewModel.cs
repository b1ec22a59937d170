/*
 * AutoMapper view model for SubGroup, mapped both ways, carrying only the shared tenant fields.
 */
using AutoMapper;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Services
{
    [AutoMapAttribute(typeof(SubGroup), ReverseMap = true)]
    public class SubGroupViewModel : TenantViewModel
    {
        
    }
}
