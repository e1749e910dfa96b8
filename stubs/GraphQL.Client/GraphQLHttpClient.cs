// Stands in for GraphQL.Client.Http: queries and mutations as an HTTP POST of the query and its
// variables, subscriptions over a graphql-ws websocket.
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json.Linq;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpRequest : GraphQLRequest
    {
        public GraphQLHttpRequest() { }

        public GraphQLHttpRequest(GraphQLRequest other)
        {
            Query = other.Query;
            Variables = other.Variables;
        }
    }

    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
        public HttpMessageHandler HttpMessageHandler { get; set; } = new HttpClientHandler();
        public Uri WebSocketEndPoint { get; set; }

        /// <summary>
        /// Builds the payload of a subscription's start message; without it the request itself is
        /// sent.
        /// </summary>
        public Func<GraphQLHttpRequest, GraphQLHttpClient, object> PreprocessSubscriptionStartPayload { get; set; }
    }

    public class GraphQLHttpClient : IDisposable
    {
        public HttpClient HttpClient { get; }
        public GraphQLHttpClientOptions Options { get; }
        public NewtonsoftJsonSerializer JsonSerializer { get; }

        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

        public GraphQLHttpClient(GraphQLHttpClientOptions options, NewtonsoftJsonSerializer serializer)
        {
            Options = options;
            JsonSerializer = serializer;
            HttpClient = new HttpClient(options.HttpMessageHandler);
        }

        /// <summary>
        /// The library's SendQueryAsync and SendMutationAsync take a CancellationToken as their
        /// second argument; this stub takes an optional timeout instead and cancels through a token
        /// that Dispose also cancels.
        /// </summary>
        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, TimeSpan? timeout = null) => PostAsync<T>(request, timeout);

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, TimeSpan? timeout = null) => PostAsync<T>(request, timeout);

        /// <summary>
        /// A non-success HTTP status throws HttpRequestException; GraphQL errors come back in the
        /// response's Errors.
        /// </summary>
        private async Task<GraphQLResponse<T>> PostAsync<T>(GraphQLRequest request, TimeSpan? timeout)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
            if (timeout.HasValue) cts.CancelAfter(timeout.Value);
            var content = new StringContent(JsonSerializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(Options.EndPoint, content, cts.Token);
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"GraphQL request failed with {(int)response.StatusCode}: {body}", null, response.StatusCode);
            return JsonSerializer.Deserialize<GraphQLResponse<T>>(body);
        }

        /// <summary>
        /// Each subscriber gets its own websocket to Options.WebSocketEndPoint; disposing the
        /// subscription sends stop and closes it. Connection failures go to onError and the
        /// observer; a complete message from the server ends the stream.
        /// </summary>
        public IObservable<GraphQLResponse<T>> CreateSubscriptionStream<T>(GraphQLRequest request, Action<Exception> onError = null, Action onCompleted = null)
        {
            // Unlike the library, which runs every subscription of a client over one shared
            // websocket with distinct ids, this stub opens a separate socket for each subscriber
            // and always uses id "1".
            return Observable.Create<GraphQLResponse<T>>(observer =>
            {
                var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
                var socket = new ClientWebSocket();
                socket.Options.AddSubProtocol("graphql-ws");
                _ = RunSubscription(socket, request, observer, onError, onCompleted, cts.Token);
                return Disposable.Create(() =>
                {
                    cts.Cancel();
                    _ = CloseAsync(socket);
                });
            });
        }

        private async Task RunSubscription<T>(ClientWebSocket socket, GraphQLRequest request, IObserver<GraphQLResponse<T>> observer,
            Action<Exception> onError, Action onCompleted, CancellationToken ct)
        {
            const string id = "1";
            try
            {
                // Options.WebSocketEndPoint is used as given; the library falls back to a ws or
                // wss address derived from EndPoint when it is null, but here a null endpoint
                // makes ConnectAsync throw, and that reaches onError and the observer.
                await socket.ConnectAsync(Options.WebSocketEndPoint, ct);
                await SendAsync(socket, new JObject { ["type"] = GraphQLWebSocketMessageType.GQL_CONNECTION_INIT }, ct);
                var httpRequest = new GraphQLHttpRequest(request);
                var payload = Options.PreprocessSubscriptionStartPayload?.Invoke(httpRequest, this) ?? httpRequest;
                await SendAsync(socket, new JObject { ["id"] = id, ["type"] = GraphQLWebSocketMessageType.GQL_START, ["payload"] = JToken.Parse(JsonSerializer.SerializeToString(payload)) }, ct);

                while (!ct.IsCancellationRequested)
                {
                    var message = await ReceiveAsync(socket, ct);
                    if (message == null)
                        break;
                    var type = (string)message["type"];
                    if (type == GraphQLWebSocketMessageType.GQL_DATA)
                        observer.OnNext(JsonSerializer.Deserialize<GraphQLResponse<T>>(message["payload"].ToString()));
                    else if (type == GraphQLWebSocketMessageType.GQL_ERROR)
                        observer.OnNext(new GraphQLResponse<T> { Errors = new[] { new GraphQLError { Message = message["payload"]?.ToString() } } });
                    else if (type == GraphQLWebSocketMessageType.GQL_COMPLETE)
                        break;
                }
                if (!ct.IsCancellationRequested)
                {
                    onCompleted?.Invoke();
                    observer.OnCompleted();
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                onError?.Invoke(e);
                observer.OnError(e);
            }
            catch (Exception)
            {
                // Cancelled by the subscriber's dispose.
            }
        }

        private static async Task CloseAsync(ClientWebSocket socket)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await SendAsync(socket, new JObject { ["id"] = "1", ["type"] = GraphQLWebSocketMessageType.GQL_STOP }, CancellationToken.None);
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            catch (Exception)
            {
                // The connection is going away anyway.
            }
            socket.Dispose();
        }

        private static Task SendAsync(ClientWebSocket socket, JObject message, CancellationToken ct) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, ct);

        /// <summary>
        /// Returns null when the server closes the socket.
        /// </summary>
        private static async Task<JObject> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var stream = new System.IO.MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return JObject.Parse(Encoding.UTF8.GetString(stream.ToArray()));
        }

        public void Dispose()
        {
            _disposeCts.Cancel();
            HttpClient.Dispose();
        }
    }
}
