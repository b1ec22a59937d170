/*
 * Generic service for model types: each method wraps its request's value in a MediatR command or
 * query and returns the handler's IServiceResponse unchanged, so validation, persistence and
 * errors all depend on the handlers. TRequest and TResponse pick the shapes going in and out, such
 * as a view model created from a DTO. Derived services like UserService inherit these methods and
 * use the protected mediator for their own queries.
 */
using FluentValidation;

using MediatR;

using Microsoft.Extensions.Logging;

using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Queries;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services
{
    public class ModelService<TObj> : IModelService<TObj> where TObj : class, IModel
    {
        protected readonly IMediator _mediator;

        public ModelService(IMediator mediator)
        {
            _mediator = mediator;
        }

        public async ValueTask<IServiceResponse<TResponse>> Create<TRequest, TResponse>(IModelRequest<TRequest> request)
            where TRequest : class
            where TResponse : class
        {
            var r = await _mediator.Send(new CreateCommand<TRequest, TResponse>(request.Value));
            return r;
        }

        public async ValueTask<IServiceResponse<TResponse>> Delete<TResponse>(IModelRequest<int> request) where TResponse : class
        {
            var r = await _mediator.Send(new DeleteCommand<TResponse>(request.Value));
            return r;
        }

        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> DeleteRange<TResponse>(IServiceRequest<IEnumerable<int>> request)
        {
            return await _mediator.Send(new DeleteRangeCommand<TResponse>(request.Value));
        }

        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> UpsertRange<TRequest, TResponse>(IServiceRequest<IEnumerable<TRequest>> request)
        {
            return await _mediator.Send(new UpsertRangeCommand<TRequest, TResponse>(request.Value));
        }

        /// <summary>
        /// The request's contents are not read; this always sends GetAllQuery.
        /// </summary>
        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IModelRequest request)
            where TResponse : class
        {
            var r = await _mediator.Send(new GetAllQuery<TResponse>());
            return r;
        }

        public async ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IPagenationRequest request)
            where TResponse : class
        {
            // A null PageSize is sent as 0 because of GetValueOrDefault, and PagePadding is never
            // passed on.
            var r = await _mediator.Send(new GetWithPaginationQuery<TResponse>(request.CurrentPage, request.PageSize.GetValueOrDefault()));
            return r;
        }

        /// <summary>
        /// Looks up by the integer id in Value, which is how TenantService loads a user by id.
        /// </summary>
        public async ValueTask<IServiceResponse<TResponse>> Get<TResponse>(IModelRequest<int> request) where TResponse : class
        {
            var r = await _mediator.Send(new GetByIdQuery<TResponse>(request.Value));
            return r;
        }

        public async ValueTask<IServiceResponse<TResponse>> Update<TRequest, TResponse>(IModelRequest<TRequest> request)
            where TRequest : class
            where TResponse : class
        {
            var r = await _mediator.Send(new UpdateCommand<TRequest, TResponse>(request.Value));
            return r;
        }
    }
}
