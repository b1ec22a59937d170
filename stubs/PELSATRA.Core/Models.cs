// Stand-in for the maker's PELSATRA core library (not published): the base model and view-model
// types the project's models derive from, written from their callers.
using System.ComponentModel.DataAnnotations.Schema;
using MediatR;

namespace PELSATRA;

public interface IModel
{
    int Id { get; set; }
}

/// <summary>A view model is addressed by its id like a model, so the generic components take either.</summary>
public interface IViewModel : IModel
{
    new int Id { get; set; }
}

public abstract class BaseModel : IModel
{
    private readonly List<INotification> _domainEvents = new();

    public int Id { get; set; }

    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyCollection<INotification> DomainEvents => _domainEvents;

    public void AddDomainEvent(INotification domainEvent) => _domainEvents.Add(domainEvent);

    public void ClearDomainEvents() => _domainEvents.Clear();
}

public interface IAuditableModel : IModel
{
    DateTime CreatedOn { get; set; }
    DateTime UpdatedOn { get; set; }
    int? UpdatedById { get; set; }
    bool? IsArchived { get; set; }
    bool? IsDeleted { get; set; }
}

public abstract class BaseAuditableModel : BaseModel, IAuditableModel
{
    public DateTime CreatedOn { get; set; }
    public DateTime UpdatedOn { get; set; }
    public int? UpdatedById { get; set; }
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
}

public abstract class BaseOwnerModel : BaseAuditableModel
{
    public int OwnerId { get; set; }
}

public interface IUser
{
    string Email { get; set; }
    string FirstName { get; set; }
    string LastName { get; set; }
}

public abstract class BaseUser : BaseAuditableModel, IUser
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
}

public abstract class BaseViewModel : IViewModel
{
    public int Id { get; set; }
}

public abstract class BaseOwnerViewModel : BaseViewModel
{
    public int OwnerId { get; set; }
}
