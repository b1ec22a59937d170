/*
 * Wraps the base REST calls in typed create, read, paged read, update, delete and bulk upsert
 * operations for one model type TObj. Each method first resolves a route by scanning the
 * GenerateControllerAttribute entries on TObj for the one whose input and response types match the
 * call's generic arguments. If none matches, it falls back to "api/{TObj name}". It then hands the
 * route to the matching RestService helper, which returns null on failure; these methods pass that
 * null on unchanged.
 */
using AutoMapper;
using NLog;
using PELSATRA.Nucleus.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    /// <summary>
    /// A service for CRUD operations of Models
    /// </summary>
    /// <typeparam name="TObj">The concrete type of Model to perform CRUD operations from.</typeparam>
    public class ModelService<TObj> : RestService, IModelService<TObj> where TObj : class, IModel
    {
        protected readonly IMapper _mapper;           // For converting to ViewModel entities
        /// <summary>
        /// The logger name includes the model type, so a model type named Foo logs as "ModelService
        /// | Foo" and each closed generic service logs separately.
        /// </summary>
        private readonly Logger _logger = LogManager.GetLogger($"ModelService | {typeof(TObj).Name}");

        /// <summary>
        /// Constructs a new ModelService instance.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="mapper"></param>
        public ModelService(HttpClient client, IMapper mapper) : base(client) => _mapper = mapper;



        /// <inheritdoc/>
        public async ValueTask<IServiceResponse<TResponse>> Create<TRequest, TResponse>(IModelRequest<TRequest> request)
            where TRequest : class
            where TResponse : class
        {
            // An attribute matches when its CreateInput equals TRequest, or when CreateInput is
            // null and TRequest is TObj itself. Response follows the same rule. The first match's
            // Route wins, and if there is no match or its Route is null the route becomes "api/"
            // plus the type name.
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.CreateInput == typeof(TRequest) || (a.CreateInput == null && (typeof(TObj) == typeof(TRequest))))
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending Create Request.");
            return await Post<TRequest, TResponse>(apiPath, request);
        }

        /// <inheritdoc/>
        public async ValueTask<IServiceResponse<TResponse>> Delete<TResponse>(IModelRequest<int> request)
            where TResponse : class
        {
            // Only the response type decides the route here, because the id is appended by the
            // base Delete as "{route}/{id}".
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending Delete Request.");
            return await Delete<TResponse>(apiPath, request.Value);
        }

        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IModelRequest request)
            where TResponse : class
        {
            // The request argument is not read, so this always fetches the whole collection at the
            // resolved route.
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending GetAll Request.");
            // For WorkOrderStatus responses the full call stack is logged as well, showing which
            // caller triggered the fetch.
            if (typeof(TResponse) == typeof(WorkOrderStatus))
                _logger.Debug(Environment.StackTrace);
            return await Get<IEnumerable<TResponse>>(apiPath);
        }

        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IPagenationRequest request)
            where TResponse : class
        {
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            // CurrentPage is always sent, while PageSize and PagePadding are added only when set.
            // For example, page 2, size 20 and no padding gives "?CurrentPage=2&PageSize=20".
            apiPath += $"?{nameof(IPagenationRequest.CurrentPage)}={request.CurrentPage}";
            if (request.PageSize is not null)
                apiPath += $"&{nameof(IPagenationRequest.PageSize)}={request.PageSize}";

            if (request.PagePadding is not null)
                apiPath += $"&{nameof(IPagenationRequest.PagePadding)}={request.PagePadding}";
            _logger.Debug("Sending GetAll Request.");
            return await Get<IEnumerable<TResponse>>(apiPath);
        }

        /// <inheritdoc/>
        public async ValueTask<IServiceResponse<TResponse>> Get<TResponse>(IModelRequest<int> request)
            where TResponse : class
        {
            // The base Get overload with an id appends it as "{route}/{id}".
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending GetById Request.");
            return await Get<TResponse>(apiPath, request.Value);
        }

        /// <inheritdoc/>
        public async ValueTask<IServiceResponse<TResponse>> Update<TRequest, TResponse>(IModelRequest<TRequest> request)
            where TRequest : class
            where TResponse : class
        {
            // Matching uses UpdateInput in place of CreateInput, with the same null-means-TObj
            // fallback.
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.UpdateInput == typeof(TRequest) || (a.UpdateInput == null && (typeof(TObj) == typeof(TRequest))))
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending Update Request.");
            return await Put<TRequest, TResponse>(apiPath, request);
        }

        /// <inheritdoc/>
        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> UpsertRange<TRequest, TResponse>(IServiceRequest<IEnumerable<TRequest>> request)
        {
            // This resolves the route by UpdateInput just like Update, but sends a POST to a
            // sub-path rather than a PUT.
            var apiPath =
                typeof(TObj).GetCustomAttributes<GenerateControllerAttribute>()
                    .Where(a => a.UpdateInput == typeof(TRequest) || (a.UpdateInput == null && (typeof(TObj) == typeof(TRequest))))
                    .Where(a => a.Response == typeof(TResponse) || (a.Response == null && (typeof(TObj) == typeof(TResponse))))
                    .FirstOrDefault()?.Route
                    ?? $"api/{typeof(TObj).Name}";

            _logger.Debug("Sending UpsertRange Request.");
            // nameof yields the literal "UpsertRange", so the target is "{route}/UpsertRange". The
            // incoming value is rewrapped in a ModelRequest because Post accepts only
            // IModelRequest.
            return await Post<IEnumerable<TRequest>, IEnumerable<TResponse>>($"{apiPath}/{nameof(UpsertRange)}", new ModelRequest<IEnumerable<TRequest>> { Value = request.Value });
        }

    }
}
