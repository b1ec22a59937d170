using System.Reflection;

namespace PELSATRA.Nucleus.Features.Generic;

public static class MappingPolymorphism
{
    /// <summary>
    /// A map onto an abstract type (TenantViewModel → TenantBase, the reverse of a map that includes all
    /// derived maps) builds the subclass that the source's own map names (a CompanyViewModel gives a
    /// Company), or, for a source given only by its id, the first subclass.
    /// </summary>
    public static void IncludeDerivedMaps(TypeMap typeMap, IMappingExpression map)
    {
        if (!typeMap.DestinationType.IsAbstract)
        {
            return;
        }

        var destination = typeMap.DestinationType;
        var concrete = destination.Assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(destination)).ToList();
        map.ConstructUsing((source, _) => Activator.CreateInstance(Concrete(source.GetType(), concrete), true)!);
    }

    private static Type Concrete(Type source, List<Type> concrete)
    {
        for (var type = source; type != null; type = type.BaseType)
        {
            var named = type.GetCustomAttributes<AutoMapAttribute>(false).Select(a => a.SourceType).FirstOrDefault(concrete.Contains);
            if (named != null)
            {
                return named;
            }
        }

        return concrete.First();
    }
}
