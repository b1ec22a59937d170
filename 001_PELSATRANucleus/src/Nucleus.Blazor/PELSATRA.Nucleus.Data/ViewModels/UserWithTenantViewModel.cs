/*
 * Pairs a user view with its tenant, its root tenant and a tenant type string.
 */
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObject]
    public class UserWithTenantViewModel
    {
        public TenantViewModel Tenant { get; set; }
        public TenantViewModel RootTenant { get; set; }
        public string TenantType { get; set; }
        public UserViewModel User { get; set; }
    }
}
