// Stand-in for the maker's PELSATRA core library: reflection helpers.
namespace PELSATRA;

public static class TypeExtensions
{
    /// <summary>True when <paramref name="type"/> is, derives from or implements the open generic (or plain) <paramref name="generic"/>.</summary>
    public static bool IsSubclassOfRawGeneric(this Type type, Type generic)
    {
        for (var current = type; current != null && current != typeof(object); current = current.BaseType)
        {
            var raw = current.IsGenericType ? current.GetGenericTypeDefinition() : current;
            if (raw == generic)
            {
                return true;
            }

            if (generic.IsInterface && current.GetInterfaces().Any(i => (i.IsGenericType ? i.GetGenericTypeDefinition() : i) == generic))
            {
                return true;
            }
        }

        return false;
    }
}
