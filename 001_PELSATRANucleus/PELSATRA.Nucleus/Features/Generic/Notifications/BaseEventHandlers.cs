/*
 * Bases for MediatR notification handlers that turn create, update and delete events on a model
 * into a stored system message. A subclass builds the message from the event. The base Handle
 * passes it to StoreSystemMessage, which adds it through the unit of work and saves. ByUser and
 * ModelName supply the user and model wording used by the created and updated texts.
 */
using Humanizer;

namespace PELSATRA.Nucleus.Features.Generic.Notifications;

/// <summary>Stores the system message that a subclass writes about an event on a <typeparamref name="TModel"/>.</summary>
public abstract class BaseEventHandler<TModel, TMessage>
    where TModel : BaseModel
    where TMessage : BaseMessage
{
    protected readonly IHttpContextAccessor _accessor;
    protected readonly IUnitOfWork _unitOfWork;

    protected BaseEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
    {
        _accessor = accessor;
        _unitOfWork = unitOfWork;
    }

    protected async Task StoreSystemMessage(TMessage? message, CancellationToken cancellationToken)
    {
        // A subclass returns null to record nothing for this event; nothing is added or saved.
        if (message == null)
        {
            return;
        }

        // The message is added to the repository first and only persisted by the Save that
        // follows, which observes the caller's cancellation token.
        await _unitOfWork.Repository<TMessage>().Add(message);
        await _unitOfWork.Save(cancellationToken);
    }

    protected string ByUser()
    {
        var claims = _accessor.HttpContext?.User.GetUserClaims();
        // Without an HTTP context, or if no claims come back, the name is empty, and
        // CreatedMessage then starts with a space: " has created this order.". Otherwise the name
        // reads "Last, First".
        return claims == null ? "" : claims.LastName + ", " + claims.FirstName;
    }

    /// <summary>
    /// Humanizer splits the type name into lower-case words, so ChargeNumber gives "charge number".
    /// </summary>
    protected string ModelName => typeof(TModel).Name.Humanize(LetterCasing.LowerCase);
}

public abstract class BaseCreateEventHandler<TModel, TMessage> : BaseEventHandler<TModel, TMessage>, INotificationHandler<CreateEvent<TModel>>
    where TModel : BaseModel
    where TMessage : BaseMessage
{
    protected BaseCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public abstract TMessage? CreateSystemMessage(CreateEvent<TModel> notification);

    /// <summary>
    /// Handle is virtual, so a subclass can replace or extend the storing step while reusing
    /// CreateSystemMessage.
    /// </summary>
    public virtual Task Handle(CreateEvent<TModel> notification, CancellationToken cancellationToken) =>
        StoreSystemMessage(CreateSystemMessage(notification), cancellationToken);

    protected string CreatedMessage() => $"{ByUser()} has created this {ModelName}.";
}

public abstract class BaseUpdateEventHandler<TModel, TMessage> : BaseEventHandler<TModel, TMessage>, INotificationHandler<UpdateEvent<TModel>>
    where TModel : BaseModel
    where TMessage : BaseMessage
{
    protected BaseUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public abstract TMessage? CreateSystemMessage(UpdateEvent<TModel> notification);

    public virtual Task Handle(UpdateEvent<TModel> notification, CancellationToken cancellationToken) =>
        StoreSystemMessage(CreateSystemMessage(notification), cancellationToken);

    protected string UpdatedMessage() => $"{ByUser()} has updated this {ModelName}.";
}

public abstract class BaseDeleteEventHandler<TModel, TMessage> : BaseEventHandler<TModel, TMessage>, INotificationHandler<DeleteEvent<TModel>>
    where TModel : BaseModel
    where TMessage : BaseMessage
{
    protected BaseDeleteEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public abstract TMessage? CreateSystemMessage(DeleteEvent<TModel> notification);

    public virtual Task Handle(DeleteEvent<TModel> notification, CancellationToken cancellationToken) =>
        StoreSystemMessage(CreateSystemMessage(notification), cancellationToken);
}
