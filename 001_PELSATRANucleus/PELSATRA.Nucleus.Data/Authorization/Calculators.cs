using System.Reflection;

namespace PELSATRA.Nucleus.Authorization;

/// <summary>Works out the permissions a user has: those of their roles, less those linked to a feature their company lacks.</summary>
public class CalcAllowedPermissions
{
    private readonly IAuthorizeDbContext _context;

    public CalcAllowedPermissions(IAuthorizeDbContext context) => _context = context;

    public async Task<IEnumerable<Permissions>> CalcPermissionsForUserAsync(string userEmail)
    {
        var roleNames = await _context.UserToRoles.AsNoTracking()
            .Where(u => u.UserEmail == userEmail)
            .Select(u => u.RoleName)
            .ToListAsync();
        var packed = await _context.RolesToPermissions.AsNoTracking()
            .Where(r => roleNames.Contains(r.RoleName))
            .Select(r => r.PackedPermissions)
            .ToListAsync();
        var permissions = packed.SelectMany(PermissionPackers.UnpackPermissionsFromString).Distinct().ToList();

        var features = (await _context.FeaturesForUsers.AsNoTracking().FirstOrDefaultAsync(f => f.UserEmail == userEmail))?.AllowedFeatures
                       ?? CompanyFeatures.None;
        return permissions.Where(p => IsAllowed(p, features)).ToList();
    }

    private static bool IsAllowed(Permissions permission, CompanyFeatures features)
    {
        var linked = typeof(Permissions).GetField(permission.ToString())?.GetCustomAttribute<LinkedToFeatureAttribute>();
        return linked == null || features.HasFlag(linked.Features);
    }
}

/// <summary>Works out the DataKey of a user: the key of the tenant they are in.</summary>
public class CalcDataKey
{
    /// <summary>The DataKey of a user who is in no tenant: it matches no data.</summary>
    public const string NoAccessKey = "NoAccess";

    private readonly IAuthorizeDbContext _context;

    public CalcDataKey(IAuthorizeDbContext context) => _context = context;

    public string CalcDataKeyForUser(string userEmail) =>
        _context.DataAccess.AsNoTracking()
            .Where(d => d.UserEmail == userEmail)
            .Select(d => d.LinkedTenant.DataKey)
            .FirstOrDefault() ?? NoAccessKey;
}
