// Stand-in for the maker's PELSATRA.EFCore library: the marks from which the GraphQL schema is built.
namespace PELSATRA.EFCore;

/// <summary>The class is exposed as a GraphQL object type.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class GraphQLObjectAttribute : Attribute
{
}

/// <summary>The class is accepted as a GraphQL input type of the given name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class GraphQLInputObjectAttribute : Attribute
{
    public GraphQLInputObjectAttribute(string inputTypeName) => InputTypeName = inputTypeName;

    public string InputTypeName { get; }
}

/// <summary>The enum is exposed as a GraphQL enum type.</summary>
[AttributeUsage(AttributeTargets.Enum)]
public class GraphQLEnumAttribute : Attribute
{
}

/// <summary>The property is left out of the GraphQL type.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class NoGraphQLFieldAttribute : Attribute
{
}
