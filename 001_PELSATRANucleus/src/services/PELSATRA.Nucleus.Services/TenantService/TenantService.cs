/*
 * Builds the tenant hierarchy for display and moves a user to another tenant, using the
 * authorization context for tenants and access rows and the application context for timesheets.
 * GetTenants first links every tenant to its children by ParentItemId, then turns each Company
 * into a recursive view-model tree. UpdateUserTenant updates the user's hierarchical data access
 * and features, then gives all of that user's timesheets the linked tenant's data key.
 * GetUsersOfTenant pairs each user with access to a tenant with that user's record and
 * permissions.
 */
using AutoMapper;

using MediatR;

using Microsoft.EntityFrameworkCore;

using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services.ModelService.UserService;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services.TenantService
{
    public class TenantService : ITenantService
    {
        private readonly IAuthorizeDbContext _authContext;
        private readonly IAuthorizationService _authService;
        private readonly IApplicationDbContext _context;
        private readonly IMapper _mapper;
        private readonly IUserService _userService;

        public TenantService(IAuthorizeDbContext authContext, IApplicationDbContext context, IAuthorizationService authService, IUserService userService, IMapper mapper)
        {
            _authContext = authContext;
            _context = context;
            _authService = authService;
            _userService = userService;
            _mapper = mapper;
        }

        public async ValueTask<List<TenantViewModel>> GetTenants()
        {
            // The Children collections are filled here because BuildTenantTree walks only
            // Children; skip this and every tree would be a bare root. Example: tenants 2 and 3
            // with ParentItemId 1 end up in tenant 1's Children.
            foreach (var tenant in _authContext.Tenants)
                foreach (var child in _authContext.Tenants.Where(t => t.ParentItemId == tenant.TenantItemId))
                    tenant.Children.Add(child);

            // Only Company instances become roots, so a tenant of another type appears only as a
            // descendant of a Company.
            var baseTenant = _authContext.Tenants.Where(t => t is Company);

            var tenantBaseViewModels = new List<TenantViewModel>();

            foreach (var tenantBase in baseTenant)
                tenantBaseViewModels.Add(await BuildTenantTree(tenantBase));

            return tenantBaseViewModels;
        }

        public async ValueTask UpdateUserTenant(int userId, int tenantId)
        {
            // When either the tenant or the user is not found, the method returns without making
            // any change.
            var tenant = _authContext.Tenants.FirstOrDefault(t => t.TenantItemId == tenantId);

            var getUserResponse = await _userService.Get<PELSATRA.Nucleus.Data.Models.User>(new ModelRequest<int> { Value = userId });
            var user = getUserResponse.Result;

            if (tenant != null && user != null)
            {
                _authContext.AddUpdateDataAccessHierarchical(user.Email, tenant.Name, tenant.GetType().Name);

                // The first access row for the email is read with its LinkedTenant loaded, so the
                // tenant name and data key below come from that row.
                var daForUser = await _authContext.DataAccess
                                        .AsNoTracking()
                                        .Include(da => da.LinkedTenant)
                                        .FirstOrDefaultAsync(da => da.UserEmail == user.Email);

                if (daForUser != null)
                {
                    _authContext.AddUpdateFeaturesForUser(user.Email, daForUser.LinkedTenant.Name);

                    // A null tenant data key becomes an empty string before it is set on each
                    // timesheet.
                    var datakey = daForUser.LinkedTenant.DataKey ?? "";

                    ((await _context.Timesheets.Where(t => t.OwnerId == user.Id).ToListAsync())).ForEach(t => t.SetBottomLevelDataKey(datakey));

                    // Only the application context is saved here, which persists the timesheet
                    // data-key changes.
                    await _context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Recursive: each child becomes its own TenantViewModel with its own Children, to any
        /// depth; a null DataKey is mapped to an empty string.
        /// </summary>
        private async ValueTask<TenantViewModel> BuildTenantTree(TenantBase tenantBase)
        {
            var tenant = new TenantViewModel
            {
                Id = tenantBase.TenantItemId,
                Name = tenantBase.Name,
                TenantType = tenantBase.GetType().Name,
                DataKey = tenantBase.DataKey ?? "",
            };

            var children = new List<TenantViewModel>();
            foreach (var c in tenantBase.Children)
                children.Add(await BuildTenantTree(c));
            tenant.Children = children;

            return tenant;
        }

        /// <summary>
        /// Emails are gathered from access rows linked to the tenant, then permissions and the user
        /// are fetched one at a time per email; a missing Result is stored as null rather than
        /// skipped.
        /// </summary>
        private async ValueTask<IEnumerable<UserWithAuthorizationViewModel>> GetUsersOfTenant(int tenantItemId)
        {
            var usersForTenantEmails = _authContext.DataAccess.Where(da => da.LinkedTenantId == tenantItemId).Select(da => da.UserEmail).ToList();

            var users = new List<UserWithAuthorizationViewModel>();

            foreach (var userEmail in usersForTenantEmails)
            {
                var permissionsResponse = await _authService.GetCurrentUserPermissions(new ServiceRequest<string> { Value = userEmail });

                var userResponse = await _userService.Get(new ModelRequest<string> { Value = userEmail });

                users.Add(new UserWithAuthorizationViewModel
                {
                    User = userResponse.Result,
                    Permissions = permissionsResponse.Result
                });
            }

            return users;
        }
    }
}
