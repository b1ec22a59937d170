// Stand-in for the maker's PELSATRA.EFCore library: the marks from which the EF model is built.
namespace PELSATRA.EFCore;

/// <summary>Table-per-hierarchy mapping of the listed types on the given discriminator column.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DiscriminatorAttribute : Attribute
{
    public DiscriminatorAttribute(string column, params Type[] types)
    {
        Column = column;
        Types = types;
    }

    public string Column { get; }
    public Type[] Types { get; }
}

/// <summary>The property keeps its stored value on update.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class UpdateNotAllowedAttribute : Attribute
{
}
