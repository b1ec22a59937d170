// Stand-in for the maker's PELSATRA.Client library (not published): UI metadata attributes that the
// view models carry and the generic grid, card and form components read.
namespace PELSATRA.Client;

/// <summary>The colour of a card; no view model names one.</summary>
public enum ViewColor
{
}

/// <summary>Display metadata; the same as <see cref="PELSATRA.DisplayAttribute"/>, under the client library's name.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
public class DisplayAttribute : PELSATRA.DisplayAttribute
{
}

/// <summary>The property is a column of the data grid.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class DataGridViewAttribute : Attribute
{
}

/// <summary>The property's value is chosen from the items of <see cref="SourceType"/>.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class InputAttribute : Attribute
{
    public InputAttribute(Type sourceType) => SourceType = sourceType;

    public Type SourceType { get; set; }
    public string FilterByProperty { get; set; }
}
