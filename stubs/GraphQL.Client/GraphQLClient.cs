// Stand-in for the GraphQL.Client package (GraphQL.Client.Abstractions, GraphQL.Primitives and the HTTP
// client), which is not served here: only what the client's GraphQLService and GraphQL/Requests use,
// written from those callers. The HTTP client POSTs {"query", "variables"} as JSON to one endpoint and
// reads {"data", "errors": [{"message"}]} back.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GraphQL.Client.Abstractions;

namespace GraphQL
{
    /// <summary>A GraphQL query or mutation and its variables.</summary>
    public class GraphQLRequest
    {
        public GraphQLRequest()
        {
        }

        public GraphQLRequest(string query, object? variables = null)
        {
            Query = query;
            Variables = variables;
        }

        [JsonPropertyName("query")]
        public string Query { get; set; } = "";

        [JsonPropertyName("variables")]
        public object? Variables { get; set; }
    }

    /// <summary>One error the GraphQL endpoint answered with.</summary>
    public class GraphQLError
    {
        [JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }

    /// <summary>The endpoint's answer: the data, typed, and its errors.</summary>
    public class GraphQLResponse<T>
    {
        [JsonPropertyName("data")]
        public T Data { get; set; }

        [JsonPropertyName("errors")]
        public GraphQLError[]? Errors { get; set; }
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient
    {
        Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

        Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);
    }
}

namespace GraphQL.Client.Http
{
    /// <summary>Sends each request as an HTTP POST of JSON to <see cref="Endpoint"/>.</summary>
    public class GraphQLHttpClient : IGraphQLClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly HttpClient _httpClient;

        public GraphQLHttpClient(Uri endpoint, HttpClient httpClient)
        {
            Endpoint = endpoint;
            _httpClient = httpClient;
        }

        public Uri Endpoint { get; }

        public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(request, cancellationToken);

        public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(request, cancellationToken);

        private async Task<GraphQLResponse<TResponse>> SendAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            using var response = await _httpClient.PostAsJsonAsync(Endpoint, request, JsonOptions, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            GraphQLResponse<TResponse>? result = null;
            try
            {
                result = JsonSerializer.Deserialize<GraphQLResponse<TResponse>>(body, JsonOptions);
            }
            catch (JsonException)
            {
            }

            if (result == null || (!response.IsSuccessStatusCode && result.Errors == null))
            {
                result ??= new GraphQLResponse<TResponse>();
                result.Errors = new[] { new GraphQLError { Message = $"{(int)response.StatusCode} {response.ReasonPhrase}" } };
            }

            return result;
        }
    }
}
