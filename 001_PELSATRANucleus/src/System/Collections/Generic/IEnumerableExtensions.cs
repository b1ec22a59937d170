/*
 * Flattens a tree depth-first, yielding each item's descendants before the top-level items
 * themselves.
 */
namespace System.Collections.Generic;

public static class IEnumerableExtensions
{
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> e, Func<T, IEnumerable<T>> f)
    {
        return e.SelectMany(c => f(c).Flatten(f)).Concat(e);
    }
}
