/*
 * Generic wrappers shaped like a charge-number GraphQL response, holding either the single or the
 * plural root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class ChargeNumberResponseType<Type>
{
    public Type ChargeNumber { get; set; }
}

public class ChargeNumbersResponseType<Type>
{
    public IEnumerable<Type> ChargeNumbers { get; set; }
}
