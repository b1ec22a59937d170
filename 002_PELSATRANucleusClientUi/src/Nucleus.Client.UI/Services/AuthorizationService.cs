/*
 * Client-side implementation of the authorization service contract that reads roles, tenants and
 * permissions from REST endpoints. Each implemented read goes through one of the two protected Get
 * helpers. These issue the request, unwrap the ServiceResponse envelope the server sends and turn
 * any failure into default(TObj). The public methods then wrap that value in a new ServiceResponse
 * for the caller. Some of them put an empty sequence in place of a missing value, while others
 * pass null through, so what a caller sees on failure depends on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PELSATRA;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class AuthorizationService : RestService, PELSATRA.Nucleus.Services.IAuthorizationService
    {
        public AuthorizationService(System.Net.Http.HttpClient httpClient) : base(httpClient)
        {
        }

        public ValueTask<IServiceResponse<TenantViewModel>> AddTenant(TenantViewModel tenantInput, CompanyFeatures? features = null)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask AddUserRoles(IServiceRequest request)
        {
            throw new System.NotImplementedException();
        }

        public async ValueTask<PELSATRA.IServiceResponse<IEnumerable<string>>> GetAllRoles()
        {
            // A null from Get, meaning the request failed, becomes an empty sequence. The response
            // therefore always reports success and never holds a null Result.
            var response = await Get<IEnumerable<string>>("api/Permissions/Roles");
            return ServiceResponse<IEnumerable<string>>.Success(response ?? Enumerable.Empty<string>());
        }

        public ValueTask<IServiceResponse<IEnumerable<User>>> GetEngineeringLeads()
        {
            throw new System.NotImplementedException();
        }

        public ValueTask<IServiceResponse<IEnumerable<User>>> GetProjectManagers()
        {
            throw new System.NotImplementedException();
        }

        ValueTask<IServiceResponse<IEnumerable<User>>> PELSATRA.Nucleus.Services.IAuthorizationService.GetProjectManagers()
        {
            throw new System.NotImplementedException();
        }

        public ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenantHierarchy()
        {
            throw new System.NotImplementedException();
        }

        public async ValueTask<IServiceResponse<IEnumerable<TenantViewModel>>> GetTenants()
        {
            // Uses the same empty-sequence fallback as GetAllRoles, so a failing tenant endpoint
            // looks the same as having no tenants.
            var response = await Get<IEnumerable<TenantViewModel>>("api/Tenant");
            return ServiceResponse<IEnumerable<TenantViewModel>>.Success(response ?? Enumerable.Empty<TenantViewModel>());
        }

        public async ValueTask<IServiceResponse<IEnumerable<Permissions>>> GetCurrentUserPermissions(IServiceRequest<string> request)
        {
            // Unlike GetAllRoles, a failed call leaves Result null rather than empty. The request
            // value becomes the last path segment, as in "api/Permissions/{value}". If that value
            // is null, the path ends in a bare slash.
            var perms = await Get<IEnumerable<Permissions>>("api/Permissions", request.Value as string);            
            return new ServiceResponse<IEnumerable<Permissions>>(){Result = perms};
        }

        public async ValueTask<IServiceResponse<IEnumerable<string>>> GetUserRoles(IServiceRequest<string> request)
        {
            // Calls the same roles endpoint as GetAllRoles but adds the request value as an id
            // segment, so the server is asked for that id's roles. A failed call again gives a
            // null Result.
            var perms = await Get<IEnumerable<string>>("api/Permissions/Roles", request.Value as string);
            return new ServiceResponse<IEnumerable<string>>(){Result = perms};

        }

        public ValueTask<UserWithTenantViewModel> GetUserWithTentants(string userEmail)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask<IServiceResponse<TenantViewModel>> MoveToNewParent(int tenantId, int newParentId)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask RefreshFeaturesForUser(string userEmail)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask RemoveUserRoles(string userId, IEnumerable<string> roleNames)
        {
            return new ValueTask();
        }

        public ValueTask RemoveUserRoles(IServiceRequest request)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask SetUserRoles(string userId, IEnumerable<string> roleName)
        {
            return new ValueTask();
        }

        public ValueTask SetUserRoles(IServiceRequest request)
        {
            throw new System.NotImplementedException();
        }

        public ValueTask UpsertUserToTenant(int userId, int tenantId)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Builds the path as uri + "/" + id; for example, "api/Permissions/Roles" and "42" give
        /// "api/Permissions/Roles/42". The body must be a ServiceResponse&lt;TObj&gt;, and only its
        /// Result is returned. A non-success status is thrown with the status code as its message
        /// and caught at once. Every failure is therefore written to the console and returned as
        /// default(TObj).
        /// </summary>
        protected virtual async ValueTask<TObj> Get<TObj>(string uri, string id)
        {
            try
            {
                var response = await _client.GetAsync(uri + "/" + id);
                if (response != null && response.IsSuccessStatusCode)
                {
                    // If the body deserializes to null, reading .Result throws here, and the catch
                    // returns default.
                    TObj respObj = (await response.Content.ReadFromJsonAsync<ServiceResponse<TObj>>()).Result;
                    return respObj;
                }
                else
                {
                    throw new System.Exception(response?.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return default;
            }
            
        }
        
        protected virtual async ValueTask<TObj> Get<TObj>(string uri)
        {
            try
            {
                // A null uri is sent as an empty relative path instead of failing before the
                // request.
                var response = await _client.GetAsync(uri ?? "");
                if (response!= null && response.IsSuccessStatusCode)
                {
                    TObj respObj = (await response.Content.ReadFromJsonAsync<ServiceResponse<TObj>>()).Result;
                    return respObj;
                }
                else
                {
                    throw new System.Exception(response?.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return default;
            }
            
        }
    }
}
