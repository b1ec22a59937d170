/*
 * Generic wrappers for a project GraphQL response's single or list root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class ProjectResponseType<Type>
{
    public Type Project { get; set; }
}

public class ProjectsResponseType<Type>
{
    public IEnumerable<Type> Projects { get; set; }
}
