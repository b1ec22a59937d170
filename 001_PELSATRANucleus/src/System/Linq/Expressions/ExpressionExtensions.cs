/*
 * Builds a chain of member accesses from a dotted path; for example, "Address.City" yields
 * property.Address.City. A null path returns the expression unchanged, and an unknown segment
 * makes PropertyOrField throw.
 */
namespace System.Linq.Expressions;

public static class ExpressionExtensions
{
    public static Expression GetNestedPropertyOrField(this Expression property, string accessor)
    {
        if (accessor == null)
        {
            return property;
        }

        string[] parts = accessor.Split('.');
        foreach (string propOrField in parts)
        {
            property = Expression.PropertyOrField(property, propOrField);
        }
        return property;
    }
}
