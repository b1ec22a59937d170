using System.Reflection;

namespace PELSATRA.Nucleus.Extensions;

/// <summary>Finds one overload of a method by its parameter types, also among generic method definitions (for building LINQ expressions).</summary>
public static class OverloadedMethodFinderExtension
{
    /// <summary>
    /// The public static method <paramref name="methodName"/> of <paramref name="type"/> whose parameters take
    /// <paramref name="parameterTypes"/>; a generic parameter matches any type, a constructed generic parameter
    /// (e.g. IEnumerable&lt;TSource&gt;) matches the same generic type. A generic method is returned as its
    /// definition, to be closed with MakeGenericMethod.
    /// </summary>
    public static MethodInfo FindOverloadedMethodToCall(string methodName, Type type, Type[] parameterTypes) =>
        type.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name == methodName)
            .First(m =>
            {
                var parameters = m.GetParameters();
                return parameters.Length == parameterTypes.Length &&
                       parameters.Select(p => p.ParameterType).Zip(parameterTypes).All(pair => Matches(pair.First, pair.Second));
            });

    private static bool Matches(Type parameterType, Type argumentType)
    {
        if (parameterType.IsGenericParameter)
        {
            return true;
        }

        if (parameterType.IsGenericType && argumentType.IsGenericType)
        {
            return parameterType.GetGenericTypeDefinition() == argumentType.GetGenericTypeDefinition() &&
                   parameterType.GetGenericArguments().Zip(argumentType.GetGenericArguments()).All(pair => Matches(pair.First, pair.Second));
        }

        return parameterType == argumentType;
    }
}
