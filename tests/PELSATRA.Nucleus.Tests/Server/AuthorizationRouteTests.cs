/*
 * Exercises the role, permission, tenant and account routes over HTTP, with each test signing in
 * seeded users through the shared factory and checking both the refused and the allowed outcomes.
 * Role changes are checked twice: once in the role list the administrator reads, and once in the
 * permission list the affected user sees. Tenant tests create nodes, move them and add members,
 * then read the result back through the tree, the current user and the user lookup. Data created
 * here stays in the factory's database, so checks use Contains or the newly created ids rather
 * than exact counts.
 */
using System.Net;
using System.Net.Http.Json;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>Roles, permissions and tenants, through the routes the client and the administration call.</summary>
public class AuthorizationRouteTests : IClassFixture<NucleusFactory>
{
    private readonly NucleusFactory _factory;

    public AuthorizationRouteTests(NucleusFactory factory) => _factory = factory;

    [Fact]
    public async Task A_role_given_to_a_user_shows_in_their_roles_and_permissions_and_only_a_role_setter_may_give_it()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var request = new { Email = ApplicationDbSeed.EngineerEmail, RoleNames = new[] { nameof(Roles.RequestModifier) } };

        // The engineer has no right to set roles, so the same request that later succeeds for the
        // administrator is refused here with 403 before it reaches the role store.
        var refused = await engineer.PostAsJsonAsync("api/Permissions/Roles/Add", request);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        Assert.True((await admin.PostAsJsonAsync("api/Permissions/Roles/Add", request).Read<object>()).Succeeded);
        // The administrator reads the engineer's role names, and the engineer then reads their own
        // permissions; the second check shows the role's permissions reach the user without
        // signing in again.
        Assert.Contains(nameof(Roles.RequestModifier), (await admin.GetAsync($"api/Permissions/Roles/{ApplicationDbSeed.EngineerEmail}").Read<List<string>>()).Result);
        Assert.Contains(Permissions.CanModifyRequest, (await engineer.GetAsync($"api/Permissions/{ApplicationDbSeed.EngineerEmail}").Read<List<Permissions>>()).Result);

        var set = new { Email = ApplicationDbSeed.EngineerEmail, RoleNames = new[] { nameof(Roles.Employee) } };
        // PUT replaces the whole role list instead of adding to it, so after this call the
        // engineer holds only Employee, RequestModifier is gone and CanModifyRequest disappears
        // from their permissions.
        Assert.True((await admin.PutAsJsonAsync("api/Permissions/Roles", set).Read<object>()).Succeeded);
        Assert.Equal(new[] { nameof(Roles.Employee) }, (await admin.GetAsync($"api/Permissions/Roles/{ApplicationDbSeed.EngineerEmail}").Read<List<string>>()).Result);
        Assert.DoesNotContain(Permissions.CanModifyRequest, (await engineer.GetAsync($"api/Permissions/{ApplicationDbSeed.EngineerEmail}").Read<List<Permissions>>()).Result);

        // The lead's seeded roles give CanApproveScheduling but not CanArchive, which shows that
        // permissions come from the assigned roles and not from a blanket grant.
        var schedulerApprover = (await admin.GetAsync($"api/Permissions/{ApplicationDbSeed.LeadEmail}").Read<List<Permissions>>()).Result;
        Assert.Contains(Permissions.CanApproveScheduling, schedulerApprover);
        Assert.DoesNotContain(Permissions.CanArchive, schedulerApprover);
    }

    [Fact]
    public async Task Tenants_are_added_under_their_parent_moved_and_joined_by_users()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);

        // Both new nodes hang under tenant 1; the test reads their generated ids back from the
        // responses.
        var group = (await admin.PostAsJsonAsync("api/Tenant", new { Name = "Plant 2", TenantType = nameof(TenantType.SubGroup), Parent = new { TenantItemId = 1 } }).Read<TenantViewModel>()).Result;
        var department = (await admin.PostAsJsonAsync("api/Tenant", new { Name = "Quality", TenantType = nameof(TenantType.Department), Parent = new { TenantItemId = 1 } }).Read<TenantViewModel>()).Result;
        // The expected key is the parent's id, then the node's own id; a sub-group key ends in '|'
        // and a department key ends in '*'. For example, a group with id 5 gets "1|5|".
        Assert.Equal($"1|{group.TenantItemId}|", group.DataKey);
        Assert.Equal($"1|{department.TenantItemId}*", department.DataKey);

        // The requester joins the department, and a timesheet is created for them before the move
        // so that the test can check the sheet is still reachable afterwards.
        Assert.True((await admin.PutAsync($"api/Tenant/{department.TenantItemId}/Member/{ApplicationDbSeed.RequesterId}", null).Read<object>()).Succeeded);
        var sheet = (await admin.PostValue("api/Timesheet", new { OwnerId = ApplicationDbSeed.RequesterId, PayPeriodStartDate = new DateTime(2025, 2, 2), PayPeriodEndDate = new DateTime(2025, 2, 15) }).Read<TimesheetViewModel>()).Result;

        var moved = (await admin.PutAsync($"api/Tenant/{department.TenantItemId}/Parent/{group.TenantItemId}", null).Read<TenantViewModel>()).Result;
        // After the move the department's key is rebuilt on top of the group's key: with group key
        // "1|5|" and department id 6 it becomes "1|5|6*".
        Assert.Equal($"{group.DataKey}{department.TenantItemId}*", moved.DataKey);
        var company = (await admin.GetAsync("api/Tenant/Tree").Read<List<TenantViewModel>>()).Result.Single(t => t.Name == ApplicationDbSeed.CompanyName);
        Assert.Contains(company.Children.Single(c => c.Name == "Plant 2").Children!, c => c.Name == "Quality");

        var requester = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        // The requester's own key matches the moved department, and their earlier timesheet is
        // still in their list, so the move carries over to the user and their existing data.
        Assert.Equal(moved.DataKey, (await requester.GetAsync("api/Account/GetCurrentUser").Read<UserViewModel>()).Result.DataKey);
        Assert.Contains((await requester.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result, t => t.Id == sheet.Id);
        var found = (await admin.GetAsync($"api/Tenant/User/{ApplicationDbSeed.RequesterEmail}").Read<UserWithTenantViewModel>()).Result;
        Assert.Equal(("Department", ApplicationDbSeed.RequesterEmail), (found.TenantType, found.User.Email));
    }

    [Fact]
    public async Task A_user_is_found_by_email_with_their_status_and_a_new_address_is_provisioned()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        // The test expects the seeded lead to come back with status id 10.
        Assert.Equal(10, (await admin.GetAsync($"api/Account/User/{ApplicationDbSeed.LeadEmail}").Read<UserViewModel>()).Result.StatusId);

        // This address is not seeded. Signing in creates the user, and the test expects the first
        // and last names to be taken from the local part, so "pat.new" becomes "Pat" and "New".
        var newcomer = await _factory.SignedIn("pat.new@pelsatra.example");
        var me = (await newcomer.GetAsync("api/Account/GetCurrentUser").Read<UserViewModel>()).Result;
        Assert.Equal(("Pat", "New"), (me.FirstName, me.LastName));
        // The provisioned user has no role that allows reading roles, so the route answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await newcomer.GetAsync("api/Permissions/Roles")).StatusCode);
    }
}
