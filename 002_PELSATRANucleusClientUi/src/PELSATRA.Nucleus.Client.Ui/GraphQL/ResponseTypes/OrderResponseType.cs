/*
 * Generic wrappers for an order GraphQL response's single or list root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class OrderResponseType<Type>
{
    public Type Order { get; set; }
}

public class OrdersResponseType<Type>
{
    public IEnumerable<Type> Orders { get; set; }
}
