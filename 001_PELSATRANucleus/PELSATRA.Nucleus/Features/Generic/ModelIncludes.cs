/*
 * Works out EF Core Include paths from the shape of the response type and adds them to a model
 * query. It also switches the query to tracking and split queries. Paths walks the response's
 * members against the model's navigations (properties whose type, or element type, derives from
 * BaseModel). It recurses at most Depth levels and never re-enters a type already on the current
 * path.
 */
using System.Collections;
using System.Reflection;

namespace PELSATRA.Nucleus.Features.Generic;

/// <summary>
/// Loads with a model what a response of it is mapped from: the related rows whose names the response's
/// members use (as themselves, as "…Ids", or flattened as "ProjectName"), and theirs in turn (read with
/// tracking, which lets a path come back along its inverse navigation).
/// </summary>
public static class ModelIncludes
{
    /// <summary>
    /// Three levels allows a path such as "Order.Project.Manager" but nothing deeper.
    /// </summary>
    private const int Depth = 3;

    public static IQueryable<TModel> IncludeFor<TModel, TResponse>(this IQueryable<TModel> query) where TModel : class
    {
        // A model read as itself is not mapped, so nothing beyond the row is loaded.
        if (typeof(TModel) == typeof(TResponse))
        {
            return query;
        }

        // Distinct is needed because different members can yield the same path; for example
        // "ProjectName" and "ProjectCode" both yield "Project".
        return Paths(typeof(TModel), typeof(TResponse), Depth, new HashSet<Type> { typeof(TModel) })
            .Distinct()
            .Aggregate(query, (q, path) => q.Include(path))
            .AsTracking()
            .AsSplitQuery();
    }

    private static IEnumerable<string> Paths(Type model, Type response, int depth, HashSet<Type> visited)
    {
        if (depth == 0)
        {
            yield break;
        }

        var navigations = model.GetProperties().Where(p => EntityType(p.PropertyType) != null).ToList();
        foreach (var member in response.GetProperties())
        {
            var navigation = navigations.FirstOrDefault(n => n.Name == member.Name);
            if (navigation != null)
            {
                yield return navigation.Name;
                var related = EntityType(navigation.PropertyType)!;
                var memberType = ElementType(member.PropertyType);
                // A response member that is an id or another scalar loads the navigation but
                // nothing beneath it. Only a class-typed member, other than string, has its own
                // members matched one level down.
                if (!visited.Contains(related) && memberType.IsClass && memberType != typeof(string))
                {
                    foreach (var path in Paths(related, memberType, depth - 1, new HashSet<Type>(visited) { related }))
                    {
                        yield return navigation.Name + "." + path;
                    }
                }

                continue;
            }

            // A member matching a plain model property maps straight from the row and needs no
            // include.
            if (model.GetProperty(member.Name) != null)
            {
                continue;
            }

            // A member such as "ApproverIds" includes the navigation "Approver", because its ids
            // are read from the related rows.
            if (member.Name.EndsWith("Ids") && navigations.FirstOrDefault(n => n.Name == member.Name[..^3]) is { } byIds)
            {
                yield return byIds.Name;
                continue;
            }

            // Flattened names: "ProjectName" includes "Project", and "ProjectManagerName" also
            // includes "Project.Manager". Every single-row navigation whose name prefixes the
            // member matches, so one member can yield several paths.
            foreach (var flattened in navigations.Where(n => !IsCollection(n.PropertyType) && member.Name.Length > n.Name.Length && member.Name.StartsWith(n.Name)))
            {
                yield return flattened.Name;
                var related = flattened.PropertyType;
                var rest = member.Name[flattened.Name.Length..];
                foreach (var inner in related.GetProperties().Where(p => EntityType(p.PropertyType) != null && !IsCollection(p.PropertyType) && rest.Length > p.Name.Length && rest.StartsWith(p.Name)))
                {
                    yield return flattened.Name + "." + inner.Name;
                }
            }
        }
    }

    /// <summary>
    /// Strings are excluded because string implements IEnumerable of char.
    /// </summary>
    private static bool IsCollection(Type type) => type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

    /// <summary>
    /// Arrays and non-generic collections are not generic types, so they come back unchanged and
    /// never count as BaseModel types.
    /// </summary>
    private static Type ElementType(Type type) => IsCollection(type) && type.IsGenericType ? type.GetGenericArguments()[0] : type;

    private static Type? EntityType(Type type)
    {
        var element = ElementType(type);
        return element.IsSubclassOf(typeof(BaseModel)) ? element : null;
    }
}
