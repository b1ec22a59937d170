using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    /// <summary>
    /// Base Service class for REST cunsumer services.
    /// </summary>
    public class RestService
    {
        /// <summary>
        /// Contains a reference to the injected HttpClient implementation.
        /// </summary>
        protected readonly HttpClient _client;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructs a new RestService instance.
        /// </summary>
        /// <param name="client"></param>
        public RestService(HttpClient client) => _client = client;

        /// <summary>
        /// Sends a DELETE request to the specified resource with the specified parameters. Expects 
        /// the response to be JSON formatted in the standard ServiceResponse format. 
        /// Returns null in the event of any errors during processing.
        /// </summary>
        /// <typeparam name="TResponse">The model to which the response should be deserialized to.</typeparam>
        /// <param name="uri">The URI of the resource to send the DELETE request to.</param>
        /// <param name="id">The id of the resource to delete.</param>
        /// <returns>A ValueTask containing an IServiceResponse object.</returns>
        protected virtual async ValueTask<IServiceResponse<TResponse>> Delete<TResponse>(string uri, int id)
        {
            try
            {
                var response = await _client.DeleteAsync($"{uri}/{id}");
                return await response.Content.ReadFromJsonAsync<ServiceResponse<TResponse>>();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends a GET request to the specified resource. Expects 
        /// the response to be JSON formatted in the standard ServiceResponse format. 
        /// Returns null in the event of any errors during processing.
        /// </summary>
        /// <typeparam name="TResponse">The model to which the response should be deserialized to.</typeparam>
        /// <param name="uri">The URI of the resource to send the GET request to.</param>
        /// <returns>A ValueTask containing an IServiceResponse object.</returns>
        protected virtual async ValueTask<IServiceResponse<TResponse>> Get<TResponse>(string uri)
        {
            try
            {
                var response = await _client.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<ServiceResponse<TResponse>>();
                }

                throw new Exception($"Response had status code {response.StatusCode} with message {response.ReasonPhrase}");
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Sends a GET request to the specified resource with the specified parameters. Expects 
        /// the response to be JSON formatted in the standard ServiceResponse format. 
        /// Returns null in the event of any errors during processing.
        /// </summary>
        /// <typeparam name="TResponse">The model to which the response should be deserialized to.</typeparam>
        /// <param name="uri">The URI of the resource to send the GET request to.</param>
        /// <param name="id">The id of the resource to GET.</param>
        /// <returns>A ValueTask containing an IServiceResponse object.</returns>
        protected virtual async ValueTask<IServiceResponse<TResponse>> Get<TResponse>(string uri, int id)
        {
            try
            {
                var response = await _client.GetAsync($"{uri}/{id}");

                return await response.Content.ReadFromJsonAsync<ServiceResponse<TResponse>>();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Sends a POST request to the specified resource with the specified parameters. Expects 
        /// the response to be JSON formatted in the standard ServiceResponse format. 
        /// Returns null in the event of any errors during processing.
        /// </summary>
        /// <typeparam name="TResponse">The model to which the response should be deserialized to.</typeparam>
        /// <param name="uri">The URI of the resource to send the POST request to.</param>
        /// <param name="newObj">The object that should be POSTed.</param>
        /// <returns>A ValueTask containing an IServiceResponse object.</returns>
        protected virtual async ValueTask<IServiceResponse<TResponse>> Post<TRequest, TResponse>(string uri, IModelRequest<TRequest> newObj)
        {
            try
            {
                var request = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(newObj), Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(uri, request);
                return await response.Content.ReadFromJsonAsync<ServiceResponse<TResponse>>();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Sends a PUT request to the specified resource with the specified parameters. Expects 
        /// the response to be JSON formatted in the standard ServiceResponse format. 
        /// Returns null in the event of any errors during processing.
        /// </summary>
        /// <typeparam name="TResponse">The model to which the response should be deserialized to.</typeparam>
        /// <param name="uri">The URI of the resource to send the PUT request to.</param>
        /// <param name="update">The object that should be PUT.</param>
        /// <returns>A ValueTask containing an IServiceResponse object.</returns>
        protected virtual async ValueTask<IServiceResponse<TResponse>> Put<TRequest, TResponse>(string uri, IModelRequest<TRequest> update)
        {
            try
            {
                var request = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(update), Encoding.UTF8, "application/json");
                var response = await _client.PutAsync(uri, request);

                return await response.Content.ReadFromJsonAsync<ServiceResponse<TResponse>>();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

    }
}
