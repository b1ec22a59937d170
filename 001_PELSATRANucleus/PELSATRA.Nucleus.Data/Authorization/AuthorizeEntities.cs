/*
 * Entity classes for the authorization tables: roles with their packed permissions, user-to-role
 * links, the tenant each user belongs to, and the features open to each user. AddRoleToUser and
 * RemoveRoleFromUser go through IAuthorizeDbContext and save at once. Each touches the database
 * only when the link is missing or present.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Authorization;

/// <summary>A role and the permissions it grants, packed as in the "Permissions" claim.</summary>
public class RoleToPermissions
{
    private RoleToPermissions()
    {
    }

    public RoleToPermissions(string roleName, string description, IEnumerable<Permissions> permissions)
    {
        RoleName = roleName;
        Description = description;
        // The permissions are stored as the one-character-per-permission string from
        // PackPermissionsIntoString. Order and duplicates are kept, so { A, B, A } is stored as
        // three characters.
        PackedPermissions = permissions.PackPermissionsIntoString();
    }

    [Key]
    [MaxLength(100)]
    public string RoleName { get; set; }

    public string Description { get; set; }

    public string PackedPermissions { get; set; }
}

/// <summary>A role given to a user (by email).</summary>
public class UserToRole
{
    private UserToRole()
    {
    }

    public UserToRole(string userEmail, string roleName)
    {
        UserEmail = userEmail;
        RoleName = roleName;
    }

    [MaxLength(256)]
    public string UserEmail { get; set; }

    [MaxLength(100)]
    public string RoleName { get; set; }

    public static void AddRoleToUser(string userEmail, string roleName, IAuthorizeDbContext context)
    {
        // Find searches on the RoleName key; an unknown role throws, so no user is ever linked to
        // a role that does not exist.
        if (context.RolesToPermissions.Find(roleName) == null)
        {
            throw new InvalidOperationException($"There is no role named {roleName}.");
        }

        // Find with two values takes them in key order, email then role name. An existing link is
        // left alone, so a repeated call adds no duplicate and saves nothing.
        if (context.UserToRoles.Find(userEmail, roleName) == null)
        {
            context.Add(new UserToRole(userEmail, roleName));
            context.SaveChanges();
        }
    }

    public static void RemoveRoleFromUser(string userEmail, string roleName, IAuthorizeDbContext context)
    {
        // A missing link is not an error: nothing is removed and SaveChanges is skipped.
        var userToRole = context.UserToRoles.Find(userEmail, roleName);
        if (userToRole != null)
        {
            context.UserToRoles.Remove(userToRole);
            context.SaveChanges();
        }
    }
}

/// <summary>The tenant a user belongs to; its DataKey scopes the data the user sees.</summary>
public class UserDataHierarchical
{
    private UserDataHierarchical()
    {
    }

    public UserDataHierarchical(string userEmail, TenantBase linkedTenant)
    {
        UserEmail = userEmail;
        Update(linkedTenant);
    }

    [Key]
    [MaxLength(256)]
    public string UserEmail { get; set; }

    public int LinkedTenantId { get; set; }

    [ForeignKey(nameof(LinkedTenantId))]
    public TenantBase LinkedTenant { get; set; }

    public void Update(TenantBase linkedTenant)
    {
        LinkedTenant = linkedTenant;
        // The id is copied from the tenant, so the tenant must already be saved; an unsaved one
        // still has TenantItemId 0.
        LinkedTenantId = linkedTenant.TenantItemId;
    }
}

/// <summary>The company features open to a user.</summary>
public class FeaturesForUser
{
    private FeaturesForUser()
    {
    }

    public FeaturesForUser(string userEmail, CompanyFeatures allowedFeatures)
    {
        UserEmail = userEmail;
        AllowedFeatures = allowedFeatures;
    }

    [Key]
    [MaxLength(256)]
    public string UserEmail { get; set; }

    public CompanyFeatures AllowedFeatures { get; set; }
}
