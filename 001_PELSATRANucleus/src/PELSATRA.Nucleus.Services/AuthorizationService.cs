/*
 * Serves role, permission and tenant operations against the authorization database. The role and
 * permission methods read the caller's claims through the HTTP context and throw
 * PermissionsException when a check fails; the tenant methods never read claims. Role methods
 * first resolve the target user by email through the user service, then read or change
 * user-to-role rows in the auth context. SetUserRoles is built from GetUserRoles, RemoveUserRoles
 * and AddUserRoles, so its caller must pass each of their checks as well as its own. Tenant
 * methods map between view models and tenant entities with AutoMapper and report outcomes as
 * ServiceResponse values.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Security.Claims;
using System;
using System.Linq;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Data.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;

namespace PELSATRA.Nucleus.Services
{
    public class AuthorizationService  : IAuthorizationService
    {
        /// <summary>
        /// All four dependencies are set once by the constructor; the accessor supplies the
        /// ClaimsPrincipal that every permission check in the role methods tests.
        /// </summary>
        private readonly IHttpContextAccessor _accessor;
        private readonly IAuthorizeDbContext _authContext;
        private readonly IMapper _mapper;
        private readonly IUserService _userService;
        public AuthorizationService(IAuthorizeDbContext authContext,
            IHttpContextAccessor accessor,
            IUserService userService,
            IMapper mapper)
        {
            _authContext = authContext;
            _accessor = accessor;
            _userService = userService;
            _mapper = mapper;
        }

        /// <summary>
        /// Adds each named role to the user found by the request's email; the request must be a
        /// RolesRequest and the caller must hold CanSetRoles.
        /// </summary>
        public async ValueTask AddUserRoles(IServiceRequest request)
        {
            var roleRequest = request as RolesRequest;
            var user = _accessor.HttpContext?.User;
            if (user != null && roleRequest != null)
            {
                // A caller without CanSetRoles gets CantSetRoles in the exception, while a missing
                // user or a non-RolesRequest falls to the generic message below.
                if (user.HasPermission(Permissions.CanSetRoles))
                {
                    var response = await _userService.Get(new ModelRequest<string>()
                    {
                        Value = roleRequest.Email
                    });
                    var userViewModel = response.Result;
                    // An email that resolves to no user adds nothing and raises no error.
                    if (userViewModel != null)
                    {
                        foreach(var role in roleRequest.RoleNames)
                        {
                            // Uses the email returned by the user service rather than the one in
                            // the request, so roles attach to the stored user's email.
                            UserToRole.AddRoleToUser(userViewModel.Email, role, _authContext);
                        }
                    }
                }
                else
                {
                    throw new PermissionsException(Permissions.CantSetRoles);
                }
            }
            else
            {
                throw new PermissionsException("User doesn't have the correct permissions.");
            }
        }
        /// <summary>
        /// Lists role names from the role-to-permission table for any caller with CanRead, leaving
        /// out the SuperAdmin role so it cannot be offered for assignment.
        /// </summary>
        public async ValueTask<IServiceResponse<IEnumerable<string>>> GetAllRoles()
        {
            var user = _accessor.HttpContext?.User;
            if (user != null)
            {
                if(user.HasPermission(Permissions.CanRead))
                {
                    var rolesToAdd = await _authContext.RolesToPermissions
                        .AsNoTracking()
                        .Where(r2p => r2p.RoleName != "SuperAdmin")
                        .Select(r2p => r2p.RoleName)
                        .ToListAsync();
                    return new ServiceResponse<IEnumerable<string>>()
                    {
                        Result = rolesToAdd ?? Enumerable.Empty<string>()
                    };
                }
                else
                {
                    throw new PermissionsException(Permissions.CantRead);
                }
            }
            else
            {
                throw new PermissionsException("User doesn't have the correct permissions.");
            }
        }

        /// <summary>
        /// Collects users holding the ViableProjectManager role, fetching each one by email with
        /// OldGet. Emails whose lookup yields no user are skipped, so the result can be shorter
        /// than the role rows. The caller's claims are not read.
        /// </summary>
        public async ValueTask<IServiceResponse<IEnumerable<User>>> GetProjectManagers()
        {
            var users = new List<User>();
            var emails = await _authContext.UserToRoles.AsNoTracking().Where(u2r => u2r.RoleName == "ViableProjectManager").Select(u2r => u2r.UserEmail).ToListAsync();
            foreach (var email in emails)
            {
                var user = (await _userService.OldGet(new ModelRequest<string>()
                {
                    Value = email
                })).Result;
                if (user != null)
                {
                    users.Add(user);
                }
            }
            return new ServiceResponse<IEnumerable<User>>()
            {
                Result = users ?? Enumerable.Empty<User>()
            };
        }

        /// <summary>
        /// Computes the permissions of the user named by request.Value, not of the caller; the
        /// caller only needs CanRead.
        /// </summary>
        public async ValueTask<IServiceResponse<IEnumerable<Permissions>>> GetCurrentUserPermissions(IServiceRequest<string> request)
        {
            var user = _accessor.HttpContext?.User;
            if (user != null)
            {
                if(user.HasPermission(Permissions.CanRead))
                {
                    var user2 = (await _userService.Get(new ModelRequest<string>() { Value = request.Value })).Result;
                    var calc = new CalcAllowedPermissions(_authContext);
                    // When the lookup finds no user, permissions are calculated for the empty
                    // email.
                    var permissions = await calc.CalcPermissionsForUserAsync(user2?.Email ?? "");
                    var response = new ServiceResponse<IEnumerable<Permissions>>()
                    {
                        Result = permissions ?? Enumerable.Empty<Permissions>()
                    };
                    return response;
                }
                else
                {
                    throw new PermissionsException(Permissions.CantRead);
                }
            }
            else
            {
                throw new PermissionsException("User doesn't have the correct permissions.");
            }
        }

        /// <summary>
        /// Returns the role names linked to the user found by request.Value.
        /// </summary>
        public async ValueTask<IServiceResponse<IEnumerable<string>>> GetUserRoles(IServiceRequest<string> request)
        {
            var user = _accessor.HttpContext?.User;
            if (user != null)
            {
                var claims = user.GetUserClaims();
                // Callers with CanGetRoles may read anyone's roles; callers with only CanRead may
                // read just their own. For example, a CanRead caller whose claim email is a@x
                // passes for request a@x and fails for b@x.
                if (user.HasPermission(Permissions.CanGetRoles) || (user.HasPermission(Permissions.CanRead) && claims.Email == request.Value))
                {
                    var resultTask =  _userService.Get(new ModelRequest<string>()
                    {
                        Value = request.Value
                    });
                    var result = await resultTask;
                    var user2 = result.Result;
                    // An unknown user falls back to the empty email, which matches no role rows
                    // and so yields an empty list.
                    var user2Email = user2?.Email ?? "";
                    var roles = await _authContext.UserToRoles
                        .AsNoTracking()
                        .Where(u2r => u2r.UserEmail == user2Email)
                        .Select(u2r => u2r.RoleName)
                        .ToListAsync();
                    var response = new ServiceResponse<IEnumerable<string>>()
                    {
                        Result = roles ?? Enumerable.Empty<string>()
                    };
                    return response;
                }
                else
                {
                    throw new PermissionsException(Permissions.CanGetRoles);
                }
            }
            else
            {
                throw new PermissionsException("User doesn't have the correct permissions.");
            }
        }

        
        /// <summary>
        /// Removes each named role from the user found by the request's email; requires a
        /// RolesRequest and CanRemoveRoles.
        /// </summary>
        public async ValueTask RemoveUserRoles(IServiceRequest request)
        {
            var roleRequest = request as RolesRequest;
            var user = _accessor.HttpContext?.User;
            if (user != null && roleRequest != null)
            {
                if (user.HasPermission(Permissions.CanRemoveRoles))
                {
                    var response = await _userService.Get(new ModelRequest<string>()
                    {
                        Value = roleRequest.Email
                    });
                    var userViewModel = response.Result;
                    foreach (var role in roleRequest.RoleNames)
                    {
                        // When the user lookup fails, the empty email is passed for every role.
                        UserToRole.RemoveRoleFromUser(userViewModel?.Email ?? "", role, _authContext);
                    }
                }
                else
                {
                    throw new PermissionsException(Permissions.CantRemoveRoles);
                }
            }
            else
            {
                throw new PermissionsException("User doesn't have the correct permissions.");
            }
        }

        /// <summary>
        /// Makes the user's roles equal the requested set by removing the extra ones and adding the
        /// missing ones.
        /// </summary>
        public async ValueTask SetUserRoles(IServiceRequest request)
        {
            var roleRequest = request as RolesRequest;
            var user = _accessor.HttpContext?.User;
            // Every failure path of this method, including an unknown target user, ends at the
            // single generic exception at the bottom.
            if (user != null && roleRequest != null && user.HasPermission(Permissions.CanSetRoles))
            {
                var response = await _userService.Get(new ModelRequest<string>()
                {
                    Value = roleRequest.Email
                });
                var userViewModel = response.Result;
                if (userViewModel != null)
                {
                    // This call applies GetUserRoles' own check, so a caller needs CanGetRoles, or
                    // CanRead on their own email, besides CanSetRoles.
                    var currentRoles = (await GetUserRoles(new ServiceRequest<string>() { Value = userViewModel.Email })).Result;
                    // Set differences: current {A, B} and requested {B, C} give toRemove {A} and
                    // toAdd {C}; roles in both sets are left untouched, and Except also drops
                    // duplicate names.
                    var toRemoveRoles = currentRoles.Except(roleRequest.RoleNames);
                    var toAddRoles = roleRequest.RoleNames.Except(currentRoles);
                    // RemoveUserRoles checks CanRemoveRoles on its own, so a caller lacking it is
                    // stopped here after nothing has been changed.
                    await RemoveUserRoles(new RolesRequest()
                    {
                        Email = userViewModel.Email,
                        RoleNames = toRemoveRoles
                    });
                    await AddUserRoles(new RolesRequest()
                    {
                        Email = userViewModel.Email,
                        RoleNames = toAddRoles
                    });
                    return;
                }
            }
            // Reached on every path except the one that returns after both updates.
            throw new PermissionsException("User doesn't have the correct permissions.");
        }

        //This just uses the entities
        public async ValueTask<IServiceResponse<TenantViewModel>> AddTenant(TenantViewModel tenantInput, CompanyFeatures? features = null)
        {
            try
            {
                // AutoMapper picks the concrete tenant subclass, and the type tests below choose
                // which factory creates the row.
                var tenant = _mapper.Map<TenantBase>(tenantInput);
                TenantBase? newTenant = null;
                // A Company mapped without features matches none of the branches and ends in the
                // Invalid tenant type exception, which the catch turns into a failure response.
                if(tenant is Company &&  features is not null)
                {
                    newTenant = Company.AddTenantToDatabaseWithSaveChanges(tenant.Name, (CompanyFeatures)features, _authContext);
                } else if (tenant is SubGroup)
                {
                    newTenant = SubGroup.AddTenantToDatabaseWithSaveChanges(tenant.Name, tenant.Parent, _authContext);
                }
                else if (tenant is Department)
                {
                    newTenant = Department.AddTenantToDatabaseWithSaveChanges(tenant.Name, tenant.Parent, _authContext);
                }
                else
                {
                    throw new Exception("Invalid tenant type");
                }

                return ServiceResponse<TenantViewModel>.Success(_mapper.Map<TenantViewModel>(newTenant));
            }
            catch (Exception e)
            {
                return ServiceResponse<TenantViewModel>.Failure(e);
            }
        }

        public async ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenantHierarchy()
        {
            try
            {
                // Returns only Company tenants, which serve as the roots of the hierarchy,
                // projected straight to view models in the query.
                var tenants = await _authContext.Tenants.Include(t=>t.Parent).Include(t=>t.Children).Where(t => t is Company).ProjectTo<TenantViewModel>(_mapper.ConfigurationProvider).ToListAsync();
                return ServiceResponse<IEnumerable<TenantViewModel>>.Success(tenants);
            }
            catch (Exception e)
            {
                return ServiceResponse<IEnumerable<TenantViewModel>>.Failure(e);
            }
        }
        public async ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenants()
        {
            try
            {
                // Projects every tenant of any type, with no filter or ordering.
                var tenants = await _authContext.Tenants.ProjectTo<TenantViewModel>(_mapper.ConfigurationProvider).ToListAsync();
                return ServiceResponse<IEnumerable<TenantViewModel>>.Success(tenants);
            }
            catch (Exception e)
            {
                return ServiceResponse<IEnumerable<TenantViewModel>>.Failure(e);
            }
        }
        /// <summary>
        /// Builds a view of the user together with their linked tenant and the root tenant above
        /// it. It returns null when the user, their DataAccess row or the linked tenant is not
        /// found.
        /// </summary>
        public async ValueTask<UserWithTenantViewModel?> GetUserWithTentants(string userEmail)
        {
            var result = await _userService.Get(new ModelRequest<string>() { Value = userEmail});
            if (result?.Result!=null)
            {
                var userItem = result.Result;
                var da = await _authContext.DataAccess.FirstOrDefaultAsync(da=>da.UserEmail==userEmail);
                if (da != null)
                {
                    var tenant = await _authContext.Tenants.Include(e=>e.Parent).FirstOrDefaultAsync(e=>e.TenantItemId==da.LinkedTenantId);
                    if(tenant != null)
                    {
                        // The root key is the data key cut just after its first pipe; for example,
                        // 12|34| becomes 12|. A key without a pipe is kept whole.
                        var rootDataKey = da.LinkedTenant.DataKey ?? "";
                        var spaceIndex = rootDataKey.IndexOf('|');
                        if(spaceIndex >= 0)
                        {
                            rootDataKey = rootDataKey.Substring(0, spaceIndex+1);
                        }
                        // First throws when no tenant has that exact key, and nothing here catches
                        // it.
                        var rootTenant = _authContext.Tenants.First(t=>t.DataKey==rootDataKey);

                        // The runtime class name of the tenant entity becomes the TenantType shown
                        // to callers.
                        string tenantType = tenant.GetType().Name;

                        var returnObj = new UserWithTenantViewModel() { User = _mapper.Map<UserViewModel>(userItem), RootTenant = _mapper.Map<TenantViewModel>(rootTenant), Tenant = _mapper.Map<TenantViewModel>(tenant), TenantType = tenantType};
                        return returnObj;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Looks up both tenants by primary key and returns a failure response when either is
        /// missing.
        /// </summary>
        public async ValueTask<IServiceResponse<TenantViewModel>> MoveToNewParent(int tenantId, int newParentId)
        {
            var tenant = await _authContext.Tenants.FindAsync(tenantId);
            var newParent = await _authContext.Tenants.FindAsync(newParentId);
            if(tenant != null && newParent != null)
            {
                // The entity makes the move in memory, and the SaveChangesAsync that follows
                // writes it; without that call the move would not be stored.
                tenant.MoveToNewParent(newParent, _authContext);
                await _authContext.SaveChangesAsync();
                return ServiceResponse<TenantViewModel>.Success(_mapper.Map<TenantViewModel>(tenant));
            } else
            {
                return ServiceResponse<TenantViewModel>.Failure("Tenant or parent not found");
            }
        }
        /// <summary>
        /// Recomputes the user's features from the tenant their DataAccess row links to, passing
        /// the tenant's name; a missing row or tenant does nothing.
        /// </summary>
        public async ValueTask RefreshFeaturesForUser(string userEmail)
        {
            var da = await _authContext.DataAccess.FirstOrDefaultAsync(da => da.UserEmail == userEmail);
            if(da != null)
            {
                var tenant = _authContext.Tenants.Find(da.LinkedTenantId);
                if(tenant != null)
                {
                    _authContext.AddUpdateFeaturesForUser(userEmail, tenant.Name);
                }
            }
        }
        /// <summary>
        /// Links the user with the given id to the tenant, passing the tenant's runtime class name
        /// as its type; nothing happens if either is not found.
        /// </summary>
        public async ValueTask UpsertUserToTenant(int userId, int tenantId)
        {
            var result = await _userService.Get<Data.Models.User>(new ModelRequest<int>() { Value = userId});
            var user = result?.Result;
            var tenant = _authContext.Tenants.Find(tenantId);
            if(tenant is not null && user is not null)
            {
                var type = tenant.GetType().Name;
                _authContext.AddUpdateDataAccessHierarchical(user.Email, tenant.Name, type);
            }
        }
    }
}
