/*
 * Claim helpers that read the user id from the nameidentifier claim, check permissions by
 * unpacking the packed "Permissions" claim string, and find the current user record by the email
 * found in the claims.
 */
using PELSATRA.Nucleus.Authorization;
using System.Collections.Generic;

namespace System.Security.Claims;
using Permissions = PELSATRA.Nucleus.Authorization.Permissions;

public static class PermissionExtensions
{
    public static string GetUserIdFromClaims(this IEnumerable<Claim> claims)
    {
        // SingleOrDefault throws when more than one nameidentifier claim exists; a missing claim
        // gives an empty string.
        return claims.SingleOrDefault(x => x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "";
    }

    public static bool HasAllPermissions(this ClaimsPrincipal user, IEnumerable<Permissions> permissions)
    {
        // An empty permission list gives true, since All holds vacuously.
        return permissions.All(p => HasPermission(user, p));
    }

    public static bool HasPermission(this ClaimsPrincipal user, Permissions permission)
    {
        if (user == null)
        {
            throw new ArgumentNullException("user");
        }
        // A user without a "Permissions" claim has no permissions; more than one such claim makes
        // SingleOrDefault throw.
        var permissions = user.Claims.SingleOrDefault(x => x.Type == "Permissions");
        if (permissions is null) return false;

        return PermissionChecker.ContainsPermission(PermissionPackers.UnpackPermissionsFromString(permissions.Value), permission);
    }

    public static async ValueTask<PELSATRA.Nucleus.Data.Models.User?> GetCurrentUserFromUnitOfWork(this ClaimsPrincipal user, PELSATRA.Repositories.IUnitOfWork unitOfWork)
    {
        var r = unitOfWork.Repository<PELSATRA.Nucleus.Data.Models.User>();

        ClaimsPrincipalExtensions.UserClaims claims = ClaimsPrincipalExtensions.GetUserClaims(user);

        // Awaits the repository's full user list, then filters it in memory, returning the first
        // user whose email matches, or null.
        return (await r.GetAll(true)).FirstOrDefault(u => u.Email == claims.Email);

    }
}
