/*
 * Checks commands before their handlers run. Each MediatR pre-processor gets the signed-in user
 * and calls a virtual check that allows everything unless a subclass overrides it and throws. The
 * update check first reads the stored item without tracking, so the handler's own tracked copy is
 * untouched. The range checks group the affected rows by their parent's id and load each parent
 * with its child collections. Errors thrown here stop the command before its handler.
 */
using System.Collections;
using MediatR.Pipeline;

namespace PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;

/// <summary>What every command pre-processor is built with: the signed-in user and the unit of work.</summary>
public abstract class CommandPreProcessor
{
    protected readonly IHttpContextAccessor _accessor;
    protected readonly IUnitOfWork _unitOfWork;

    protected CommandPreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
    {
        _accessor = accessor;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Outside an HTTP request there is no user, and the command is refused.
    /// </summary>
    protected ClaimsPrincipal SignedInUser() => _accessor.HttpContext?.User ?? throw new PermissionsException();

    /// <summary>
    /// A principal with no matching stored user is refused the same way.
    /// </summary>
    protected async Task<User> CurrentUser(ClaimsPrincipal user) =>
        await user.GetCurrentUserFromUnitOfWork(_unitOfWork) ?? throw new PermissionsException();
}

/// <summary>Checks a create request before it is handled.</summary>
public class CreatePreProcessor<TModel, TRequest, TResponse> : CommandPreProcessor, IRequestPreProcessor<CreateCommand<TRequest, TResponse>>
    where TModel : BaseModel
{
    public CreatePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public async Task Process(CreateCommand<TRequest, TResponse> request, CancellationToken cancellationToken) =>
        await CheckPermissions(SignedInUser(), request.Value);

    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user, TRequest request) => ValueTask.CompletedTask;
}

/// <summary>
/// Checks an update request before it is handled: <see cref="ShouldUpdate"/> gets the stored item and the
/// signed-in user, and may refuse the change (by throwing) or adjust the request.
/// </summary>
public class UpdatePreProcessor<TModel, TRequest, TResponse> : CommandPreProcessor, IRequestPreProcessor<UpdateCommand<TRequest, TResponse>>
    where TModel : BaseModel
{
    public UpdatePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public async Task Process(UpdateCommand<TRequest, TResponse> request, CancellationToken cancellationToken)
    {
        var user = SignedInUser();
        var id = RequestId.Of(request.Value);
        // Read without tracking so this copy does not clash with the tracked one the update
        // handler loads for the same id.
        var oldItem = await _unitOfWork.Repository<TModel>().Entities.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
        if (oldItem == null)
        {
            // A missing item is not checked here; the update handler then answers NotFound for it.
            return;
        }

        // The stored user is looked up only once the item exists. A throw from ShouldUpdate stops
        // the command.
        await ShouldUpdate(user, request.Value, oldItem, await CurrentUser(user));

        // A rule may clear the request's members to keep them as they are (Shipped): it still updates the item it named.
        if (RequestId.Of(request.Value) != id)
        {
            RequestId.Set(request.Value, id);
        }
    }

    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user, TRequest request) => ValueTask.CompletedTask;

    /// <summary>Unless a rule decides by the stored item, every update needs what <see cref="CheckPermissions"/> asks.</summary>
    protected virtual ValueTask ShouldUpdate(ClaimsPrincipal user, TRequest request, TModel oldItem, User currentUser) => CheckPermissions(user, request);
}

public class DeletePreProcessor<TModel, TResponse> : CommandPreProcessor, IRequestPreProcessor<DeleteCommand<TResponse>>
    where TModel : BaseModel
{
    public DeletePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public async Task Process(DeleteCommand<TResponse> request, CancellationToken cancellationToken) =>
        await CheckPermissions(SignedInUser(), request.Id);

    /// <summary>
    /// The delete check gets only the id; an override loads the row itself if it needs it.
    /// </summary>
    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user, int id) => ValueTask.CompletedTask;
}

/// <summary>Base of the pre-processors of the commands on the items of one parent (the invoices of an order...).</summary>
public abstract class RangePreProcessor<TModel, TParent> : CommandPreProcessor
    where TModel : BaseModel
    where TParent : BaseModel
{
    protected RangePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    /// <summary>
    /// For a parent type named Order this is "OrderId". The model, for deletes, or the request, for
    /// upserts, must have a property with that name.
    /// </summary>
    protected static string ParentIdName => typeof(TParent).Name + nameof(BaseModel.Id);

    /// <summary>The parent with its collections loaded.</summary>
    protected async Task<TParent> LoadParent(int parentId, CancellationToken cancellationToken)
    {
        // Picks every generic collection property whose element derives from BaseModel, such as a
        // List of invoices, and includes each one by name.
        var collections = typeof(TParent).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(p.PropertyType)
                        && p.PropertyType.GetGenericArguments()[0].IsSubclassOf(typeof(BaseModel)))
            .Select(p => p.Name);
        var query = collections.Aggregate(_unitOfWork.Repository<TParent>().Entities.AsNoTracking(), (q, name) => q.Include(name));
        // An id with no parent row throws InvalidOperationException, which stops the command.
        return await query.FirstOrDefaultAsync(p => p.Id == parentId, cancellationToken)
               ?? throw new InvalidOperationException($"{typeof(TParent).Name} {parentId} was not found.");
    }
}

public class DeleteRangePreProcessor<TModel, TResponse, TParent> : RangePreProcessor<TModel, TParent>, IRequestPreProcessor<DeleteRangeCommand<TResponse>>
    where TModel : BaseModel
    where TParent : BaseModel
{
    public DeleteRangePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public async Task Process(DeleteRangeCommand<TResponse> request, CancellationToken cancellationToken)
    {
        var user = SignedInUser();
        var ids = request.Ids.ToList();
        // Ids with no row are dropped, so only parents of rows that exist are checked. Each check
        // still receives the full requested id list.
        var items = await _unitOfWork.Repository<TModel>().Entities.AsNoTracking().Where(m => ids.Contains(m.Id)).ToListAsync(cancellationToken);
        var parentIdProperty = typeof(TModel).GetProperty(ParentIdName)!;
        // A null parent id becomes 0, and that 0 is looked up like any other parent. Distinct
        // checks each parent once.
        foreach (var parentId in items.Select(i => Convert.ToInt32(parentIdProperty.GetValue(i) ?? 0)).Distinct())
        {
            await CheckPermissions(user, await CurrentUser(user), await LoadParent(parentId, cancellationToken), ids);
        }
    }

    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, TParent parent, IEnumerable<int> ids) => ValueTask.CompletedTask;
}

public class UpsertRangePreProcessor<TModel, TRequest, TResponse, TParent> : RangePreProcessor<TModel, TParent>, IRequestPreProcessor<UpsertRangeCommand<TRequest, TResponse>>
    where TModel : BaseModel
    where TParent : BaseModel
{
    public UpsertRangePreProcessor(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public async Task Process(UpsertRangeCommand<TRequest, TResponse> request, CancellationToken cancellationToken)
    {
        var user = SignedInUser();
        var parentIdProperty = typeof(TRequest).GetProperty(ParentIdName)!;
        // Upserts are grouped by parent id, and each group is checked against its own loaded
        // parent. With OrderId values 5, 5 and 7 there are two checks: parent 5 with two upserts
        // and parent 7 with one.
        foreach (var group in request.Upserts.GroupBy(u => Convert.ToInt32(parentIdProperty.GetValue(u) ?? 0)))
        {
            await CheckPermissions(user, await CurrentUser(user), await LoadParent(group.Key, cancellationToken), group.ToList());
        }
    }

    protected virtual ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, TParent parent, IEnumerable<TRequest> upserts) => ValueTask.CompletedTask;
}
