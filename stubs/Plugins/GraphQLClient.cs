// Stand-in for GraphQL.Client (not served by the registry): posts the query and its variables as
// JSON to the endpoint and hands back the data and the errors of the answer (Newtonsoft.Json).
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json;

namespace GraphQL
{
    public class GraphQLRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }
        [JsonProperty("variables")]
        public object Variables { get; set; }
    }

    public class GraphQLError
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class GraphQLResponse<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
        [JsonProperty("errors")]
        public GraphQLError[] Errors { get; set; }
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient
    {
        Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient : IGraphQLClient
    {
        /// <summary>
        /// Requests sent and not yet answered, for the host to know when the app is idle.
        /// </summary>
        public static int Pending;

        private readonly string endPoint;
        public HttpClient HttpClient { get; } = new HttpClient();

        public GraphQLHttpClient(string endPoint)
        {
            this.endPoint = endPoint;
        }

        public async Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Pending);
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                var answer = await HttpClient.PostAsync(endPoint, content, cancellationToken);
                answer.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<GraphQLResponse<T>>(await answer.Content.ReadAsStringAsync());
            }
            finally
            {
                Interlocked.Decrement(ref Pending);
            }
        }
    }
}
