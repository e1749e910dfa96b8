// Stands in for GraphQL.Client (the GraphQL request and response models): the members the
// backend clients call.
using Newtonsoft.Json;

namespace GraphQL
{
    public class GraphQLRequest
    {
        [JsonProperty("query")] public string Query { get; set; }
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)] public object Variables { get; set; }
    }

    public class GraphQLError
    {
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class GraphQLResponse<T>
    {
        [JsonProperty("data")] public T Data { get; set; }
        [JsonProperty("errors")] public GraphQLError[] Errors { get; set; }
    }
}
