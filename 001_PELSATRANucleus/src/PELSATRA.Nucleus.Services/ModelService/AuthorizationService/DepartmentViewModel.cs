/*
 * AutoMapper view model for Department, mapped both ways, carrying only the inherited tenant
 * fields.
 */
using AutoMapper;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Services
{
    [AutoMapAttribute(typeof(Department), ReverseMap = true)]
    public class DepartmentViewModel : TenantViewModel
    {
        
    }
}
