/*
 * Turns the server's answer about the current user into the Blazor authentication state. LoadState
 * fetches the user and stores it in SessionState. It then fetches that user's permissions by email
 * and stores those too, before building a principal from the user's id, email and names. A missing
 * user yields a signed-out state with no permissions.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.Authentication;

/// <summary>
/// Who is signed in, as the server's sign-in cookie says: asks the server for the current user
/// (api/Account/GetCurrentUser, 401 when no one is signed in) and that user's permissions (api/Permissions/{email}),
/// and keeps both in the <see cref="SessionState"/> the pages read.
/// </summary>
public class CookieAuthenticationStateProvider : AuthenticationStateProvider
{
    private static readonly AuthenticationState SignedOut = new(new ClaimsPrincipal(new ClaimsIdentity()));

    private readonly IAccountService _accountService;
    private readonly IAuthorizationService _authorizationService;
    private readonly SessionState _sessionState;
    /// <summary>
    /// The first GetAuthenticationStateAsync call starts LoadState, and every later call returns
    /// that same task, so the server is asked only once per provider instance.
    /// </summary>
    private Task<AuthenticationState>? _state;

    public CookieAuthenticationStateProvider(IAccountService accountService, IAuthorizationService authorizationService, SessionState sessionState)
    {
        _accountService = accountService;
        _authorizationService = authorizationService;
        _sessionState = sessionState;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync() => _state ??= LoadState();

    private async Task<AuthenticationState> LoadState()
    {
        var user = await _accountService.GetCurrentUser();
        _sessionState.CurrentUser = user;
        if (user == null)
        {
            _sessionState.SetPermissions(Enumerable.Empty<Authorization.Permissions>());
            return SignedOut;
        }

        var permissions = await _authorizationService.GetCurrentUserPermissions(new ServiceRequest<string>(user.Email));
        // A null response or a null Result leaves the user with an empty permission set.
        _sessionState.SetPermissions(permissions?.Result ?? Enumerable.Empty<Authorization.Permissions>());

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Email ?? ""),
            new(ClaimTypes.Email, user.Email ?? ""),
            new(ClaimTypes.GivenName, user.FirstName ?? ""),
            new(ClaimTypes.Surname, user.LastName ?? "")
        };
        // Naming an authentication type makes IsAuthenticated true; SignedOut's identity has no
        // type, so it reads as signed out.
        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookie")));
    }
}
