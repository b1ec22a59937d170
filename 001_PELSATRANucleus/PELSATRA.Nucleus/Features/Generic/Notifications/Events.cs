namespace PELSATRA.Nucleus.Features.Generic.Notifications;

/// <summary>Raised when <see cref="Item"/> was created.</summary>
public class CreateEvent<T> : INotification
{
    public CreateEvent(T item) => Item = item;

    public T Item { get; }
}

/// <summary>Raised when an item was updated: <see cref="OldItem"/> as it was stored, <see cref="NewItem"/> as it is saved.</summary>
public class UpdateEvent<T> : INotification
{
    public UpdateEvent(T oldItem, T newItem)
    {
        OldItem = oldItem;
        NewItem = newItem;
    }

    public T OldItem { get; }
    public T NewItem { get; }
}

/// <summary>Raised when <see cref="Item"/> was deleted.</summary>
public class DeleteEvent<T> : INotification
{
    public DeleteEvent(T item) => Item = item;

    public T Item { get; }
}
