/*
 * Generic wrappers for shipment responses; the plural property is typed as the parameter itself.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class ShipmentResponseType<Type>
{
    public Type Shipment { get; set; }
}

public class ShipmentsResponseType<Type>
{
    public Type Shipments { get; set; }
}
