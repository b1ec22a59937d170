using Microsoft.AspNetCore.Authorization;
using IAuthorizationService = PELSATRA.Nucleus.Services.IAuthorizationService;
using Microsoft.AspNetCore.Mvc;

namespace PELSATRA.Nucleus.Controllers;

/// <summary>Roles and permissions, through <see cref="IAuthorizationService"/>, which checks the caller's permissions.</summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class PermissionsController : ControllerBase
{
    private readonly IAuthorizationService _authorizationService;

    public PermissionsController(IAuthorizationService authorizationService) => _authorizationService = authorizationService;

    [HttpGet("{email}")]
    public Task<IActionResult> GetPermissions(string email) =>
        this.Answer(async () => await _authorizationService.GetCurrentUserPermissions(new ServiceRequest<string>(email)));

    [HttpGet("Roles")]
    public Task<IActionResult> GetAllRoles() =>
        this.Answer(async () => await _authorizationService.GetAllRoles());

    [HttpGet("Roles/{email}")]
    public Task<IActionResult> GetUserRoles(string email) =>
        this.Answer(async () => await _authorizationService.GetUserRoles(new ServiceRequest<string>(email)));
}

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class TenantController : ControllerBase
{
    private readonly IAuthorizationService _authorizationService;

    public TenantController(IAuthorizationService authorizationService) => _authorizationService = authorizationService;

    [HttpGet]
    public Task<IActionResult> GetTenants() =>
        this.Answer(async () => await _authorizationService.GetTenants());
}

public static class ControllerAnswers
{
    /// <summary>Answers the service's response: 200 when it succeeded, 403 when the user lacks a permission, else 400.</summary>
    public static async Task<IActionResult> Answer(this ControllerBase controller, Func<Task<IServiceResponse>> call)
    {
        IServiceResponse response;
        try
        {
            response = await call();
        }
        catch (PermissionsException e)
        {
            return controller.StatusCode(StatusCodes.Status403Forbidden, ServiceResponse.Failure(e));
        }
        catch (Exception e)
        {
            response = ServiceResponse.Failure(e);
        }

        return controller.StatusCode(response.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest, (object)response);
    }
}
