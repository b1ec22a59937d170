/*
 * Fetches the signed-in user's profile from the server over HTTP and unwraps it from the
 * ServiceResponse envelope. Any failure, whether a transport error, a non-success status or an
 * unreadable body, is logged and returned as null, so callers must check for null instead of
 * catching.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using NLog;
using PELSATRA;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class AccountService : RestService, IAccountService
    {
        readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        public AccountService(System.Net.Http.HttpClient client) : base(client) { }
        public async ValueTask<UserViewModel> GetCurrentUser()
        {
            try
            {
                var response = await _client.GetAsync("api/Account/GetCurrentUser");
                // A non-success status reaches the throw below only so that it is logged in the
                // catch. A body that deserializes to null returns null without any log entry.
                if (response != null && response.IsSuccessStatusCode)
                {
                    var responseObj = await response.Content.ReadFromJsonAsync<PELSATRA.ServiceResponse<UserViewModel>>();
                    return responseObj?.Result;
                }
                    
                throw new Exception("");
            }
            catch(Exception ex) 
            {
                _logger.Error(ex, ex.Message);
                return null;
            }
        }
    }
}
