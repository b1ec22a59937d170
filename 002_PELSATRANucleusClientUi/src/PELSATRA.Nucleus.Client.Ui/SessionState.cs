/*
 * Keeps one client session's current user, debug flag and permission set, and answers permission
 * checks against that set, where AccessAll grants everything.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELSATRA.Nucleus.Client.UI;

public class SessionState
{
    public EventHandler StateHasChanged;

    public UserViewModel CurrentUser { get; set; }

    public bool Debug { get; private set; }

    public bool IsAdmin => HasPermissions(Roles.Admin);
    public IEnumerable<Permissions> UserPermissions { get; protected set; }

    /// <summary>
    /// False while no permissions are set; holding AccessAll passes any check.
    /// </summary>
    public bool HasPermission(Permissions permission) => UserPermissions?.Any(p => p == permission) == true || UserPermissions?.Any(p => p == Permissions.AccessAll) == true;

    /// <summary>
    /// Needs every requested permission, so an empty list returns true.
    /// </summary>
    public bool HasPermissions(IEnumerable<Permissions> permissions) => permissions.All(p => HasPermission(p));

    public void SetPermissions(IEnumerable<Permissions> permissions) => UserPermissions = permissions;

}
