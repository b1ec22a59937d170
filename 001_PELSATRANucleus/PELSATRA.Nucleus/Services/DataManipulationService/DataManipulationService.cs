/*
 * Applies filter and sort descriptions to a query by building expression trees over a property
 * named by a path.
 */
using System.ComponentModel;
using System.Linq.Expressions;

namespace PELSATRA.Nucleus.Services.DataManipulationService;

public interface IDataManipulationService
{
    IQueryable<T> Apply<T>(IQueryable<T> query, IEnumerable<IDataManipulation> datas) where T : class;
}

public partial class DataManipulationService
{
    /// <summary>Applies one manipulation: filters on its values (when it has some), then sorts (when it names a direction).</summary>
    public IQueryable<T> Apply<T>(IQueryable<T> query, IDataManipulation data) where T : class
    {
        var parameterExpression = Expression.Parameter(typeof(T), "x");
        // The property name may be a nested path, resolved from the x parameter.
        var property = parameterExpression.GetNestedPropertyOrField(data.PropertyName);
        // A null or empty value list skips filtering. Otherwise the filter gets a type converter
        // for the property's type to read the values.
        if (data.Value != null && data.Value.Any())
        {
            query = FilterQuery(query, data, parameterExpression, property, TypeDescriptor.GetConverter(property.Type), property.Type);
        }

        // With no sorting direction, the query keeps whatever order it had.
        return data.SortingDirection.HasValue ? SortQuery(query, data, parameterExpression, property) : query;
    }
}
