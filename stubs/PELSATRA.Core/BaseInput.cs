// Stand-in for the maker's PELSATRA core library: the base of the input (create/update) DTOs.
namespace PELSATRA;

/// <summary>An input DTO: it carries the id of the model it creates or updates.</summary>
public abstract class BaseInput : IModel
{
    public int Id { get; set; }
}
