/*
 * Builds LINQ expression trees from filter and sort descriptions and attaches them to an
 * IQueryable. Apply runs a sequence of manipulations one at a time, each working on the query
 * returned by the previous one. Filtering converts each string value to the property type, builds
 * one comparison per value, joins them and adds a single Where. Sorting boxes the property to
 * object and adds OrderBy or OrderByDescending. The cached Contains method and boolean constants
 * are reused by every expression built.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace PELSATRA.Nucleus.Services.DataManipulationService;

public partial class DataManipulationService : IDataManipulationService
{
    private readonly MethodInfo _containsMethod;
    private readonly ConstantExpression _falseConstant;
    private readonly ConstantExpression _trueConstant;

    public DataManipulationService()
    {
        _containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) })!;
        _trueConstant = Expression.Constant(true);
        _falseConstant = Expression.Constant(false);
    }

    public IQueryable<T> Apply<T>(IQueryable<T> query, IEnumerable<IDataManipulation> datas) where T : class
    {
        // Order matters: each manipulation is applied to the query produced by the previous one.
        foreach (var data in datas)
            query = Apply(query, data);
        return query;
    }

    private IQueryable<T> FilterQuery<T>(IQueryable<T> query, IDataManipulation data, ParameterExpression parameterExpression, Expression property, TypeConverter converter, Type propertyType) where T : class
    {
        BinaryExpression? filterExpression = null;
        // Value must be non-null here; an empty list adds no filter.
        foreach (var filterValue in data.Value!)
        {
            BinaryExpression? expression = null;
            // Null stays null; otherwise the invariant-culture conversion turns, for example, "42"
            // into int 42 for an Int32 converter.
            object? convertedValue = filterValue is null ? null : converter.ConvertFromInvariantString(filterValue);
            // The Convert node makes the constant's type match the property exactly, for example
            // when the property is nullable.
            UnaryExpression constant = Expression.Convert(Expression.Constant(convertedValue), propertyType);
            switch (data.FilterAction)
            {
                case FilterAction.Equal:
                    expression = Expression.Equal(property, constant);
                    break;
                case FilterAction.NotEqual:
                    expression = Expression.NotEqual(property, constant);
                    break;
                case FilterAction.GreaterThan:
                    expression = Expression.GreaterThan(property, constant);
                    break;
                case FilterAction.GreaterThanOrEqual:
                    expression = Expression.GreaterThanOrEqual(property, constant);
                    break;
                case FilterAction.LessThan:
                    expression = Expression.LessThan(property, constant);
                    break;
                case FilterAction.LessThanOrEqual:
                    expression = Expression.LessThanOrEqual(property, constant);
                    break;
                case FilterAction.Contains:
                    expression = MakeContainsMethod(property, convertedValue);
                    break;
                case FilterAction.NotContains:
                    expression = MakeContainsMethod(property, convertedValue, true);
                    break;
            }
            // An action not handled by the switch leaves expression null, so that value is
            // skipped.
            if (expression is not null)
            {
                if (filterExpression is null)
                    filterExpression = expression;
                else
                    filterExpression = data.FilterAction is FilterAction.NotEqual or FilterAction.NotContains
                        ? Expression.AndAlso(expression, filterExpression)
                        : Expression.OrElse(expression, filterExpression);
            }
        }
        // When no value produced a test, the query is returned without a Where.
        if (filterExpression is not null)
        {
            Expression<Func<T, bool>> finalExpression = Expression.Lambda<Func<T, bool>>(filterExpression, parameterExpression);
            query = query.Where(finalExpression);
        }
        return query;
    }

    private BinaryExpression MakeContainsMethod(Expression property, object? propertyValue, bool notEquals = false)
    {
        // The constant is typed as string, so this path needs a string property and a string or
        // null value.
        ConstantExpression methodCallExpression = Expression.Constant(propertyValue, typeof(string));
        // NotContains compares the Contains result with false; Contains compares it with true.
        return Expression.Equal(Expression.Call(property, _containsMethod, methodCallExpression), notEquals ? _falseConstant : _trueConstant);
    }

    private IQueryable<T> SortQuery<T>(IQueryable<T> query, IDataManipulation filter, ParameterExpression parameterExpression, Expression property) where T : class
    {
        // Boxing to object lets one lambda type serve properties of any type.
        Expression<Func<T, object>> expression = Expression.Lambda<Func<T, object>>(Expression.Convert(property, typeof(object)), parameterExpression);

        // Any other direction value leaves the query unsorted.
        switch (filter.SortingDirection)
        {
            case SortingDirection.Ascending:
                query = query.OrderBy(expression);
                break;
            case SortingDirection.Descending:
                query = query.OrderByDescending(expression);
                break;
        }
        return query;
    }
}
