namespace PELSATRA.Nucleus.Data.Models;

/// <summary>A message (user comment or system message) on a record.</summary>
public interface IMessageModel : IModel
{
    string Content { get; set; }
    User Owner { get; set; }
    int? OwnerId { get; set; }
}

public interface IMessageModel<TObj> : IMessageModel
{
    TObj Item { get; set; }
    int ItemId { get; set; }
}
