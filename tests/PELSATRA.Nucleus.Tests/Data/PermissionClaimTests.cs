/*
 * Checks the permission extensions on ClaimsPrincipal: a claim packed from a list of permissions,
 * the AccessAll permission, and IsSameUserId for users with and without the claim.
 */
using System.Security.Claims;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Tests.Data;

public class PermissionClaimTests
{
    /// <summary>
    /// Builds a principal with one permissions claim packed into a string, under the authentication
    /// type test so the identity counts as authenticated.
    /// </summary>
    private static ClaimsPrincipal UserWith(params Permissions[] permissions) =>
        new(new ClaimsIdentity(new[] { new Claim(CustomClaimTypes.Permissions, permissions.PackPermissionsIntoString()) }, "test"));

    [Fact]
    public void A_packed_claim_grants_exactly_its_permissions()
    {
        var user = UserWith(Permissions.CanModifyTask, Permissions.CanApproveTimesheet);

        Assert.True(user.HasPermission(Permissions.CanModifyTask));
        Assert.True(user.HasAllPermissions(new[] { Permissions.CanModifyTask, Permissions.CanApproveTimesheet }));
        Assert.False(user.HasPermission(Permissions.CanModifyRequest));
        // Two permissions do not meet the ViableAdmin role.
        Assert.False(user.HasAllPermissions(Roles.ViableAdmin));
    }

    [Fact]
    public void AccessAll_grants_every_permission_and_a_user_without_the_claim_has_none()
    {
        Assert.True(UserWith(Permissions.AccessAll).HasAllPermissions(Roles.ViableAdmin));
        // AccessAll passes IsSameUserId even when the two ids differ.
        Assert.True(UserWith(Permissions.AccessAll).IsSameUserId(1, 2));

        var anonymous = new ClaimsPrincipal(new ClaimsIdentity());
        Assert.False(anonymous.HasPermission(Permissions.CanRead));
        Assert.False(anonymous.IsSameUserId(1, 2));
        // Equal ids pass IsSameUserId with no permission at all; differing ids need AccessAll.
        Assert.True(anonymous.IsSameUserId(3, 3));
    }
}
