/*
 * Generic wrappers for a user GraphQL response's single or list root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class UserResponseType<Type>
{
    public Type User { get; set; }
}

public class UsersResponseType<Type>
{
    public IEnumerable<Type> Users { get; set; }
}
