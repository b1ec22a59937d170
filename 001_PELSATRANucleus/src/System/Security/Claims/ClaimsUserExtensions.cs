/*
 * Returns true for any user with AccessAll; otherwise it returns true only when both ids are
 * present and equal, so two nulls give false.
 */
using PELSATRA.Nucleus.Authorization;

namespace System.Security.Claims;
using Permissions = PELSATRA.Nucleus.Authorization.Permissions;

public static class ClaimsPrincipalUserExtensions
{
    public static bool IsSameUserId(this ClaimsPrincipal user, int? a, int? b)
    {
        if (user.HasPermission(Permissions.AccessAll)) return true;
        if (a.HasValue && b.HasValue)
        {
            return a == b;
        }
        return false;
    }
}
