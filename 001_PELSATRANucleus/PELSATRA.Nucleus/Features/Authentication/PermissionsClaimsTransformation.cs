using Microsoft.AspNetCore.Authentication;

namespace PELSATRA.Nucleus.Features.Authentication;

/// <summary>
/// Adds to the signed-in user the "Permissions" claim (the permissions of their roles that their company's
/// features allow, packed) and the "DataKey" claim (the key of their tenant), from the authorization tables.
/// </summary>
public class PermissionsClaimsTransformation : IClaimsTransformation
{
    private readonly IAuthorizeDbContext _authContext;

    public PermissionsClaimsTransformation(IAuthorizeDbContext authContext) => _authContext = authContext;

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (principal.Identity?.IsAuthenticated != true || principal.HasClaim(c => c.Type == CustomClaimTypes.Permissions))
        {
            return principal;
        }

        var email = principal.GetUserClaims().Email;
        var permissions = await new CalcAllowedPermissions(_authContext).CalcPermissionsForUserAsync(email);
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(CustomClaimTypes.Permissions, permissions.PackPermissionsIntoString()),
            new Claim(CustomClaimTypes.DataKey, new CalcDataKey(_authContext).CalcDataKeyForUser(email))
        });
        var transformed = principal.Clone();
        transformed.AddIdentity(identity);
        return transformed;
    }
}
