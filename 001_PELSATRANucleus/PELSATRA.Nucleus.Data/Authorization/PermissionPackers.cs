namespace PELSATRA.Nucleus.Authorization;

/// <summary>Packs a set of permissions into the string carried by the "Permissions" claim: one character a permission.</summary>
public static class PermissionPackers
{
    public static string PackPermissionsIntoString(this IEnumerable<Permissions> permissions) =>
        permissions.Aggregate("", (packed, permission) => packed + (char)(short)permission);

    public static IEnumerable<Permissions> UnpackPermissionsFromString(string packedPermissions)
    {
        if (packedPermissions == null)
        {
            throw new ArgumentNullException(nameof(packedPermissions));
        }

        return packedPermissions.Select(c => (Permissions)(short)c);
    }
}

public static class PermissionChecker
{
    /// <summary>True when the user's permissions hold <paramref name="permission"/>, or AccessAll.</summary>
    public static bool ContainsPermission(IEnumerable<Permissions> usersPermissions, Permissions permission) =>
        usersPermissions.Any(p => p == permission || p == Permissions.AccessAll);
}
