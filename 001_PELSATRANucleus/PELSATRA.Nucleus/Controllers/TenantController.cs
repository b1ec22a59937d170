/*
 * Serves the tenant endpoints under api/Tenant, passing each call through Answer, which picks 200,
 * 400 or 403 from the service's response or exception. Most calls go to the authorization service;
 * the tree listing and the member move go to the tenant service instead. AddTenant first turns the
 * posted base view model into the derived view model its TenantType string names, so the service
 * receives a company, sub-group or department type. Calls that return nothing answer a plain
 * success once they complete without throwing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PELSATRA.Nucleus.Services.TenantService;
using IAuthorizationService = PELSATRA.Nucleus.Services.IAuthorizationService;

namespace PELSATRA.Nucleus.Controllers;

/// <summary>The tenant tree (companies, sub-groups, departments) and the tenant each user is in.</summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class TenantController : ControllerBase
{
    private readonly IAuthorizationService _authorizationService;
    private readonly ITenantService _tenantService;

    public TenantController(IAuthorizationService authorizationService, ITenantService tenantService)
    {
        _authorizationService = authorizationService;
        _tenantService = tenantService;
    }

    [HttpGet]
    public Task<IActionResult> GetTenants() =>
        this.Answer(async () => await _authorizationService.GetTenants());

    [HttpGet("Hierarchy")]
    public Task<IActionResult> GetTenantHierarchy() =>
        this.Answer(async () => await _authorizationService.GetTenantHierarchy());

    /// <summary>The companies with everything under them, as a tree.</summary>
    [HttpGet("Tree")]
    public Task<IActionResult> GetTenantTree() =>
        this.Answer(async () => ServiceResponse<List<TenantViewModel>>.Success(await _tenantService.GetTenants()));

    /// <summary>Adds a company (with its features), a sub-group or a department, by the TenantType given.</summary>
    [HttpPost]
    public Task<IActionResult> AddTenant([FromBody] TenantViewModel tenant, [FromQuery] CompanyFeatures? features) =>
        this.Answer(async () => await _authorizationService.AddTenant(tenant.TenantType switch
        {
            nameof(TenantType.Company) => Copy<CompanyViewModel>(tenant),
            nameof(TenantType.SubGroup) => Copy<SubGroupViewModel>(tenant),
            nameof(TenantType.Department) => Copy<DepartmentViewModel>(tenant),
            _ => tenant
        }, features));

    /// <summary>
    /// Both ids carry the int route constraint, so a non-numeric segment does not match this route
    /// at all.
    /// </summary>
    [HttpPut("{tenantId:int}/Parent/{newParentId:int}")]
    public Task<IActionResult> MoveToNewParent(int tenantId, int newParentId) =>
        this.Answer(async () => await _authorizationService.MoveToNewParent(tenantId, newParentId));

    /// <summary>
    /// A null user from the service becomes a NotFound response instead of a success carrying null.
    /// </summary>
    [HttpGet("User/{email}")]
    public Task<IActionResult> GetUserWithTenants(string email) =>
        this.Answer(async () => await _authorizationService.GetUserWithTentants(email) is { } user
            ? ServiceResponse<UserWithTenantViewModel>.Success(user)
            : ServiceResponse<UserWithTenantViewModel>.NotFound<TenantBase>());

    [HttpPost("User/{email}/Features")]
    public Task<IActionResult> RefreshFeaturesForUser(string email) =>
        this.Answer(async () =>
        {
            // Nothing comes back from the service; completing without an exception is answered as
            // success.
            await _authorizationService.RefreshFeaturesForUser(email);
            return ServiceResponse.Success();
        });

    /// <summary>Puts the user in the tenant (their data access only).</summary>
    [HttpPut("{tenantId:int}/User/{userId:int}")]
    public Task<IActionResult> UpsertUserToTenant(int tenantId, int userId) =>
        this.Answer(async () =>
        {
            // The service takes userId before tenantId, the reverse of the route's order, so the
            // arguments must not be swapped to follow the URL.
            await _authorizationService.UpsertUserToTenant(userId, tenantId);
            return ServiceResponse.Success();
        });

    /// <summary>Moves the user to the tenant: data access, features, and the key of their timesheets.</summary>
    [HttpPut("{tenantId:int}/Member/{userId:int}")]
    public Task<IActionResult> UpdateUserTenant(int tenantId, int userId) =>
        this.Answer(async () =>
        {
            // Like the call above, the user id comes first here, although the tenant id comes
            // first in the route.
            await _tenantService.UpdateUserTenant(userId, tenantId);
            return ServiceResponse.Success();
        });

    /// <summary>
    /// Builds a new instance of the derived view model and sets only these six members from the
    /// posted one. For example, a posted tenant whose TenantType is "SubGroup" becomes a
    /// SubGroupViewModel with the same Id, Name, DataKey, Parent, TenantItemId and TenantType. A
    /// TenantType matching no case leaves the posted object unchanged in AddTenant.
    /// </summary>
    private static TViewModel Copy<TViewModel>(TenantViewModel tenant) where TViewModel : TenantViewModel, new() => new()
    {
        Id = tenant.Id,
        Name = tenant.Name,
        DataKey = tenant.DataKey,
        Parent = tenant.Parent,
        TenantItemId = tenant.TenantItemId,
        TenantType = tenant.TenantType
    };
}
