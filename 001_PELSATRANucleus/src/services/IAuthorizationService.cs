/*
 * Contract for roles, permissions and tenants. Role changes take an IServiceRequest and return
 * nothing, and most reads come back wrapped in IServiceResponse. GetUserWithTentants returns its
 * view model directly, and the tenant membership and feature refresh calls return nothing.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services;

public interface IAuthorizationService
{
    ValueTask AddUserRoles(IServiceRequest request);

    ValueTask<IServiceResponse<IEnumerable<string>>> GetAllRoles();

    ValueTask<IServiceResponse<IEnumerable<User>>> GetProjectManagers();

    /// <summary>
    /// Permissions arrive as Permissions enum values, not role strings, for the user identified by
    /// the request's string.
    /// </summary>
    ValueTask<IServiceResponse<IEnumerable<Permissions>>> GetCurrentUserPermissions(IServiceRequest<string> request);

    ValueTask<IServiceResponse<IEnumerable<string>>> GetUserRoles(IServiceRequest<string> request);

    ValueTask RemoveUserRoles(IServiceRequest request);

    ValueTask SetUserRoles(IServiceRequest request);

    /// <summary>
    /// Features default to null when the caller passes none.
    /// </summary>
    ValueTask<IServiceResponse<TenantViewModel>> AddTenant(TenantViewModel tenantInput, CompanyFeatures? features = null);

    ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenantHierarchy();

    ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenants();

    ValueTask<UserWithTenantViewModel> GetUserWithTentants(string userEmail);

    /// <summary>
    /// Both ids are plain ints, and the moved tenant comes back in the response.
    /// </summary>
    ValueTask<IServiceResponse<TenantViewModel>> MoveToNewParent(int tenantId, int newParentId);

    ValueTask RefreshFeaturesForUser(string userEmail);

    ValueTask UpsertUserToTenant(int userId, int tenantId);
}
