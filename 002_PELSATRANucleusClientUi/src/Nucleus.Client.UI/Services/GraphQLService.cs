/*
 * Sends GraphQL queries and mutations through an injected IGraphQLClient and returns the response
 * data. Errors in the response are only written to the console, and Data is returned anyway.
 * Callers therefore get whatever Data holds and cannot tell from the return value that errors
 * occurred.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client.Abstractions;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class GraphQLService
    {
        protected readonly IGraphQLClient _client;

        public GraphQLService(IGraphQLClient client)
        {
            _client = client;
        }
        public async Task<TObj> Mutation<TObj>(GraphQLRequest request)
        {
            var response = await _client.SendMutationAsync<TObj>(request);
            // Errors?.Any() == true treats a null error list the same as an empty one.
            if(response.Errors?.Any() == true)
            {
                foreach(var error in response.Errors)
                {
                    Console.WriteLine(error.Message);
                }
            }
            return response.Data;
        }

        public async Task<TObj> Query<TObj>(GraphQLRequest request)
        {
            var response = await _client.SendQueryAsync<TObj>(request);
            if(response.Errors?.Any() == true)
            {
                foreach(var error in response.Errors)
                {
                    Console.WriteLine(error.Message);
                }
            }
            return response.Data;
        }


    }
}
