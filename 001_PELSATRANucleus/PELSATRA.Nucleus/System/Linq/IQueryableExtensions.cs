/*
 * PaginatedList carries one page of items together with the full count and the paging inputs.
 * ToPaginatedList counts the whole query first and then fetches just the requested page.
 */
using System.Collections;

namespace System.Linq;

/// <summary>One page of a query's items.</summary>
public class PaginatedList<T> : IEnumerable<T>
{
    /// <summary>
    /// Holds only the current page. TotalCount counts all matching items.
    /// </summary>
    private readonly List<T> _items;

    public PaginatedList(List<T> items, int totalCount, int currentPage, int pageSize)
    {
        _items = items;
        TotalCount = totalCount;
        CurrentPage = currentPage;
        PageSize = pageSize;
    }

    public int CurrentPage { get; }
    public int PageSize { get; }
    public int TotalCount { get; }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class IQueryableExtensions
{
    /// <summary>Page <paramref name="currentPage"/> (from 1) of <paramref name="pageSize"/> items; a size of 0 or less takes every item.</summary>
    public static PaginatedList<T> ToPaginatedList<T>(this IQueryable<T> source, int currentPage, int pageSize)
    {
        // A page below 1 is treated as page 1.
        currentPage = Math.Max(currentPage, 1);
        // The count runs as its own query before the page query.
        var totalCount = source.Count();
        // For example, page 3 with size 10 skips 20 items and takes 10. A size of 0 returns
        // everything, while PageSize stays 0.
        var items = pageSize > 0
            ? source.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList()
            : source.ToList();
        return new PaginatedList<T>(items, totalCount, currentPage, pageSize);
    }
}
