// Stand-in for the maker's PELSATRA core library: the display metadata attributes read by the UI.
namespace PELSATRA;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
public class DisplayAttribute : Attribute
{
    public string Name { get; set; }
    public int Order { get; set; } = int.MaxValue;
    public int GridSize { get; set; } = 12;
    public bool Editable { get; set; } = true;
    public string Format { get; set; }
    public string GroupName { get; set; }
}

/// <summary>Marks a form property whose choices depend on the value of another property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class DependsOnAttribute : Attribute
{
    public DependsOnAttribute(string propertyName) => PropertyName = propertyName;

    public string PropertyName { get; set; }
}
