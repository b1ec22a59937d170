/*
 * Generic wrappers for a supplier GraphQL response's single or list root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class SupplierResponseType<Type>
{
    public Type Supplier { get; set; }
}

public class SuppliersResponseType<Type>
{
    public IEnumerable<Type> Suppliers { get; set; }
}
