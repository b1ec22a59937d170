/*
 * Shared tenant view model, mapped both ways with TenantBase and its derived types; the company,
 * department and subgroup view models inherit its parent, children, users and type fields.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.ViewModels;
using AutoMapper;

namespace PELSATRA.Nucleus.Services
{
    [AutoMapAttribute(typeof(TenantBase), IncludeAllDerived = true, ReverseMap = true)]
    public class TenantViewModel  : BaseViewModel
    {
        public string DataKey { get; set; }
        public string Name { get; set; }
        public TenantViewModel? Parent { get; set; }
        /// <summary>
        /// These start empty rather than null, though a setter can still assign null.
        /// </summary>
        public ICollection<TenantViewModel>? Children { get; set; } = new List<TenantViewModel>();
        public IEnumerable<UserWithAuthorizationViewModel>? Users { get; set; } = Enumerable.Empty<UserWithAuthorizationViewModel>();
        public int TenantItemId { get; set; }
        public string? TenantType { get; set; }
    }
}
