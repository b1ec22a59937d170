/*
 * Builds the GraphQL query listing users by id, first and last name and creation time, as a new
 * request on each read.
 */
using GraphQL;
using Microsoft.AspNetCore.Components;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class UserRequests
{
    public static GraphQLRequest Users =>
        new GraphQLRequest
        {
            Query = @"
            query{
                users{
                    id
                    firstName
                    lastName
                    createdOn
                }
            }"
        };
}
