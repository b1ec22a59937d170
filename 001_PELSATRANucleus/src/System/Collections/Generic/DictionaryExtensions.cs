/*
 * Key-based set operations over sequences of key-value pairs, each handing ByKey as the key
 * selector to the matching LINQ ...By method.
 */
namespace System.Collections.Generic;

public static class DictionaryExtensions
{
    public static IEnumerable<KeyValuePair<TKey, TValue>> ExceptByKey<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> first,
        IEnumerable<TKey> second)
    {
        // Keeps pairs whose key is absent from second; ExceptBy yields each key at most once, so
        // duplicate keys in first keep only their earliest pair.
        return first.ExceptBy(second, ByKey);
    }
    
    public static IEnumerable<KeyValuePair<TKey, TValue>> IntersectByKey<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> first,
        IEnumerable<TKey> second)
    {
        return first.IntersectBy(second, ByKey);
    }

    public static IEnumerable<KeyValuePair<TKey, TValue>> UnionByKey<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> first,
        IEnumerable<KeyValuePair<TKey, TValue>> second)
    {
        // On duplicate keys the pair seen first wins, so pairs in first override pairs in second
        // with the same key.
        return first.UnionBy(second, ByKey);
    }

    private static TKey ByKey<TKey, TValue>(KeyValuePair<TKey, TValue> kv) => kv.Key;
}
