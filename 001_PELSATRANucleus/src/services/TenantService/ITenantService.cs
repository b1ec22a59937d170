/*
 * Lists tenants as a plain List and moves a user to a tenant by id.
 */
using PELSATRA.Nucleus.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services.TenantService;

public interface ITenantService
{
    ValueTask<List<TenantViewModel>> GetTenants();

    ValueTask UpdateUserTenant(int userId, int tenantId);
}
