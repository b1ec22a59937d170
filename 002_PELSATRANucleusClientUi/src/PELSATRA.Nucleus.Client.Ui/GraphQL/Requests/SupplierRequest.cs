/*
 * Builds the GraphQL query listing suppliers with name, purchasing type name, country, phone and
 * creation time; each read returns a new request object.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class SupplierRequest
{
    public static GraphQLRequest Suppliers =>
        new GraphQLRequest
        {
            Variables = new { manipulations = new List<DataManipulation>() },
            Query = @"
            query{
                suppliers{
                    name
                    purchasingType{
                        name
                    }
                    country
                    phone
                    createdOn
                }
            }"
        };
}
