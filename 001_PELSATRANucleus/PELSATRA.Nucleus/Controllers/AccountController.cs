/*
 * Account endpoints for signed-in callers. GetCurrentUser first makes sure the caller exists as a
 * user and answers 400 with that response if this fails; it then looks the caller up by their
 * email claim. GetUser looks up anyone by email and answers not found when no user comes back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PELSATRA.Nucleus.Services.ModelService.UserService;

namespace PELSATRA.Nucleus.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class AccountController : ControllerBase
{
    private readonly IUserService _userService;

    public AccountController(IUserService userService) => _userService = userService;

    /// <summary>The signed-in user, provisioned on the first call, with their DataKey.</summary>
    [HttpGet(nameof(GetCurrentUser))]
    public async Task<IActionResult> GetCurrentUser()
    {
        var created = await _userService.GetOrCreateUser(new ModelRequest());
        if (!created.Succeeded)
        {
            return BadRequest(created);
        }

        // The email is taken from the Email claim, else from the "email" claim, else it is an
        // empty string.
        return Ok(await _userService.Get(new ModelRequest<string> { Value = User.GetUserClaims().Email }));
    }

    /// <summary>A user, by email, with their status and DataKey.</summary>
    [HttpGet("User/{email}")]
    public Task<IActionResult> GetUser(string email) =>
        this.Answer(async () => await _userService.Get(new ModelRequest<string> { Value = email }) is { Result: not null } user
            ? user
            : ServiceResponse<UserViewModel>.NotFound<User>());
}
