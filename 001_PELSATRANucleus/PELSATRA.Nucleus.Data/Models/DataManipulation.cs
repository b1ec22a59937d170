/*
 * Settable form of IDataManipulation: one property path, its filter values and filter action, and
 * an optional sort direction.
 */
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Data.Models;

public class DataManipulation : IDataManipulation
{
    public string PropertyName { get; set; }
    public IEnumerable<string?>? Value { get; set; }
    public FilterAction FilterAction { get; set; }
    public SortingDirection? SortingDirection { get; set; }
}
