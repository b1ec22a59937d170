/*
 * Builds the GraphQL requests for orders: one query reads every order with its address, status,
 * owner, supplier, project and both project charge numbers, purchasing type, payment method and
 * purchaser, and one mutation creates an order. Both members return a new request object on every
 * access, so a caller may set or change request fields without affecting other callers.
 */
using GraphQL;
using Microsoft.AspNetCore.Components;
using PELSATRA.Nucleus.Data.Models;
using static System.Net.Mime.MediaTypeNames;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class OrderRequests
{

    public static GraphQLRequest Orders =>
        new GraphQLRequest
        {
            Query = @"
            query{
                orders{
                    id
                    name
                    isDelivered
                    createdOn
                    expectedOn
                    street1
                    street2
                    city
                    state
                    country
                    status{
                        id
                        name
                    }
                    owner{
                        id
                        firstName
                        lastName
                    }
                    supplier{
                        name
                    }
                    project{
                        name
                        laborChargeNumber{
                            name
                        }
                        procurementChargeNumber{
                            name
                        }
                    }
                    purchasingType{
                        name
                    }
                    paymentMethod{
                        name
                    }
                    purchaser{
                        firstName
                        lastName
                    }
                }
            }"
        };

    /// <summary>
    /// The anonymous Variables member is named newOrder so that it serializes to the key the
    /// mutation declares as $newOrder; renaming either side breaks the binding. Only the new id and
    /// status are selected back, which lets the caller learn the values the server assigned.
    /// </summary>
    public static GraphQLRequest Create(Order newOrder)
        => new GraphQLRequest
        {
            Query = @"
            mutation ($newOrder: OrderInput){
                createOrder(newEntity: $newOrder){
                    id
                    status{
                        id
                        name
                    }
                }
            }",
            Variables = new { newOrder }
        };

}
