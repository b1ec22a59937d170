/*
 * AutoMapper view model for Company, mapped both ways, reusing only the shared tenant fields.
 */
using PELSATRA.Nucleus.Authorization;
using AutoMapper;

namespace PELSATRA.Nucleus.Services
{
    [AutoMapAttribute(typeof(Company), ReverseMap = true)]
    public class CompanyViewModel : TenantViewModel
    {
        
    }
}
