/*
 * Builds the GraphQL query that lists charge numbers with their name, creation time and the names
 * of both linked purchase-order types; each read of the property creates a fresh request object.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class ChargeNumberRequest
{
    public static GraphQLRequest ChargeNumbers =>
        new GraphQLRequest
        {
            Variables = new { manipulations = new List<DataManipulation>() },
            Query = @"
            query{
                chargeNumbers{
                    name
                    viablePurchaseOrderType{
                        name
                    }
                    siemensPurchaseOrderType{
                        name
                    }
                    createdOn
                }
            }"
        };
}
