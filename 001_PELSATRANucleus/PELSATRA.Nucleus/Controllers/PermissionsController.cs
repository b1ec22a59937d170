/*
 * Serves role and permission endpoints under api/Permissions. Each endpoint passes its route or
 * body values to the authorization service and hands the call to the Answer extension. Answer runs
 * the call and turns a PermissionsException into 403 with a failure body. It wraps any other
 * exception as a failure response, then answers 200 or 400 by the response's Succeeded flag. The
 * write endpoints return no data, so they answer a plain success once the service call completes.
 */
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

    /// <summary>
    /// The email from the route is wrapped in a ServiceRequest before it reaches the service;
    /// GetUserRoles does the same.
    /// </summary>
    [HttpGet("{email}")]
    public Task<IActionResult> GetPermissions(string email) =>
        this.Answer(async () => await _authorizationService.GetCurrentUserPermissions(new ServiceRequest<string>(email)));

    [HttpGet("Roles")]
    public Task<IActionResult> GetAllRoles() =>
        this.Answer(async () => await _authorizationService.GetAllRoles());

    [HttpGet("Roles/{email}")]
    public Task<IActionResult> GetUserRoles(string email) =>
        this.Answer(async () => await _authorizationService.GetUserRoles(new ServiceRequest<string>(email)));

    [HttpPost("Roles/Add")]
    public Task<IActionResult> AddUserRoles([FromBody] RolesRequest request) =>
        this.Answer(async () =>
        {
            // The service returns nothing here, so reaching the next line without an exception
            // counts as success; Answer turns any thrown exception into a failure.
            await _authorizationService.AddUserRoles(request);
            return ServiceResponse.Success();
        });

    [HttpPost("Roles/Remove")]
    public Task<IActionResult> RemoveUserRoles([FromBody] RolesRequest request) =>
        this.Answer(async () =>
        {
            await _authorizationService.RemoveUserRoles(request);
            return ServiceResponse.Success();
        });

    /// <summary>Gives the user exactly the roles named.</summary>
    [HttpPut("Roles")]
    public Task<IActionResult> SetUserRoles([FromBody] RolesRequest request) =>
        this.Answer(async () =>
        {
            await _authorizationService.SetUserRoles(request);
            return ServiceResponse.Success();
        });

    [HttpGet("ProjectManagers")]
    public Task<IActionResult> GetProjectManagers() =>
        this.Answer(async () => await _authorizationService.GetProjectManagers());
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
            // Returns at once, so a missing permission gives 403 instead of falling through to the
            // 200/400 choice below.
            return controller.StatusCode(StatusCodes.Status403Forbidden, ServiceResponse.Failure(e));
        }
        catch (Exception e)
        {
            // Any other exception becomes a failure response, which is then answered by the same
            // status rule as a response the service returned itself.
            response = ServiceResponse.Failure(e);
        }

        // The cast to object selects the StatusCode overload that takes a body value, so the
        // response object is serialized as the body.
        return controller.StatusCode(response.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest, (object)response);
    }
}
