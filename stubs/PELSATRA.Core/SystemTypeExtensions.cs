// Stand-in for the maker's PELSATRA core library: the reflection helpers it adds to namespace System,
// used by the generic table and card components.
namespace System;

public static class TypeExtensions
{
    /// <summary>True for types shown as one value: primitives, enums, string, decimal, dates and times, Guid, and their nullable forms.</summary>
    public static bool IsPrimitive(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal) ||
               underlying == typeof(DateTime) || underlying == typeof(DateTimeOffset) || underlying == typeof(TimeSpan) ||
               underlying == typeof(Guid);
    }

    /// <summary>The item type of a collection type (T of IEnumerable&lt;T&gt;); null for a string or a type that is no collection.</summary>
    public static Type? GetEnumerableType(this Type type)
    {
        if (type == typeof(string))
        {
            return null;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collections.Generic.IEnumerable<>))
        {
            return type.GetGenericArguments()[0];
        }

        return type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(Collections.Generic.IEnumerable<>))
            ?.GetGenericArguments()[0];
    }
}
