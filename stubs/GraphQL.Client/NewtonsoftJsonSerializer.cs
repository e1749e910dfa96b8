// Stands in for GraphQL.Client.Serializer.Newtonsoft: requests and responses through Json.NET with
// the settings the caller adjusts.
using Newtonsoft.Json;

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        public JsonSerializerSettings JsonSerializerSettings { get; } = new JsonSerializerSettings();

        public string SerializeToString(object value) => JsonConvert.SerializeObject(value, JsonSerializerSettings);

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, JsonSerializerSettings);
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    /// <summary>
    /// Message kinds of the subscription websocket (graphql-ws): the client opens with
    /// connection_init, starts each subscription with start and ends it with stop; the server
    /// answers connection_ack and sends data, error and complete for a subscription id.
    /// </summary>
    public static class GraphQLWebSocketMessageType
    {
        public const string GQL_CONNECTION_INIT = "connection_init";
        public const string GQL_CONNECTION_ACK = "connection_ack";
        public const string GQL_START = "start";
        public const string GQL_STOP = "stop";
        public const string GQL_DATA = "data";
        public const string GQL_ERROR = "error";
        public const string GQL_COMPLETE = "complete";
    }
}
