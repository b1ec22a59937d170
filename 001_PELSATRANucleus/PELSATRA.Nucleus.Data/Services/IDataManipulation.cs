namespace PELSATRA.Nucleus.Services;

public enum FilterAction
{
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    NotContains
}

public enum SortingDirection
{
    Ascending,
    Descending
}

/// <summary>A filter and/or sort on one property (a dotted path) of the items of a query.</summary>
public interface IDataManipulation
{
    string PropertyName { get; set; }
    IEnumerable<string?>? Value { get; set; }
    FilterAction FilterAction { get; set; }
    SortingDirection? SortingDirection { get; set; }
}
