/*
 * MediatR pre-processors that run before the generic get-all, get-by-id and paged queries. Process
 * requires a user from the current HTTP context and then awaits CheckPermissions. By default,
 * CheckPermissions lets every user through. The three concrete classes only bind the base to each
 * query type, so a model-specific subclass can override CheckPermissions.
 */
using MediatR.Pipeline;

namespace PELSATRA.Nucleus.Features.Generic.Queries.Behaviors.Pre;

/// <summary>Runs before a query: resolves the signed-in user and checks what the subclass requires of them.</summary>
public abstract class QueryPreProcessor<TQuery>
{
    protected readonly IHttpContextAccessor _accessor;
    protected readonly IUnitOfWork _unitOfWork;

    protected QueryPreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
    {
        _accessor = accessor;
        _unitOfWork = unitOfWork;
    }

    public async Task Process(TQuery request, CancellationToken cancellationToken)
    {
        // Without an HTTP context, the query fails with PermissionsException before its handler
        // runs.
        var user = _accessor.HttpContext?.User ?? throw new PermissionsException();
        await CheckPermissions(user);
    }

    /// <summary>
    /// Override this to throw for users whose claims lack the needed rights. The default completes
    /// at once, so every signed-in request passes.
    /// </summary>
    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user) => ValueTask.CompletedTask;
}

public class GetAllPreProcessor<TModel, TResponse> : QueryPreProcessor<GetAllQuery<TResponse>>, IRequestPreProcessor<GetAllQuery<TResponse>>
{
    public GetAllPreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }
}

public class GetByIdPreProcessor<TModel, TResponse> : QueryPreProcessor<GetByIdQuery<TResponse>>, IRequestPreProcessor<GetByIdQuery<TResponse>>
{
    public GetByIdPreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }
}

public class GetWithPaginationPreProcessor<TModel, TResponse> : QueryPreProcessor<GetWithPaginationQuery<TResponse>>, IRequestPreProcessor<GetWithPaginationQuery<TResponse>>
{
    public GetWithPaginationPreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }
}
