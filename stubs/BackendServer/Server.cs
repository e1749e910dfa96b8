// Stands in for the hosted backend (the team, RMP, public and motion-library GraphQL APIs, their
// realtime websockets, the sign-in service, the upload and CDN file hosts): one plain HTTP server
// bound to 127.0.0.1 on the port given at start. Clients reach it through the "Urls.LocalBackend"
// setting, which turns https://<service>.<domain>/<path> into http://127.0.0.1:<port>/<service>/<path>.
// It keeps in memory what mutations write and gives it back to queries; every team is on the
// basic plan with no paid entitlement, trials are refused and purchases stay unpaid. Any other PUT
// stores a file at its path and GET gives it back (uploads, thumbnails, motion-library files);
// GET /motion-library/catalogue lists the motion-library assets for the search stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public partial class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<Subscription, byte> _subscriptions = new ConcurrentDictionary<Subscription, byte>();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public SignInService SignIn { get; }
        public int SubscriptionCount => _subscriptions.Count;
        public int GraphQLRequestCount => _graphQLRequestCount;

        private int _graphQLRequestCount;

        /// <summary>
        /// usersFile is the sign-in service's users file; dataFile, when given, seeds the
        /// collections (a JSON object of collection name to array, for example "incidents",
        /// "maintenances", "organizations", "motion_assets", "sample_scenes", "promo_tiles") and,
        /// under "files", files by path (such as the update CDN's version manifest).
        /// </summary>
        public Server(int port, string usersFile, string dataFile = null)
        {
            Port = port;
            SignIn = new SignInService(usersFile);
            if (dataFile != null && File.Exists(dataFile))
                foreach (var pair in JObject.Parse(File.ReadAllText(dataFile)))
                    if (pair.Key == "files")
                        foreach (var file in (JObject)pair.Value) _files[file.Key] = Encoding.UTF8.GetBytes(file.Value.ToString());
                    else
                        Col(pair.Key).AddRange(pair.Value.Cast<JObject>());
            _listener.Prefixes.Add(BaseUrl + "/");
            RegisterOperations();
        }

        public Server Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoop);
            return this;
        }

        private async Task AcceptLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath;
                if (request.IsWebSocketRequest)
                {
                    await HandleWebSocketAsync(context);
                    return;
                }
                if (path.StartsWith("/auth") && request.HttpMethod == "POST")
                {
                    await HandleSignInAsync(context, path);
                    return;
                }
                if (path.EndsWith("/graphql") && request.HttpMethod == "POST")
                {
                    Interlocked.Increment(ref _graphQLRequestCount);
                    var body = JObject.Parse(await new StreamReader(request.InputStream).ReadToEndAsync());
                    var answer = Execute((string)body["query"], body["variables"] as JObject, UserFrom(request), path.Contains("-public"));
                    await WriteAsync(response, 200, answer.ToString(Formatting.None), "application/json");
                    return;
                }
                if (request.HttpMethod == "PUT")
                {
                    using var buffer = new MemoryStream();
                    await request.InputStream.CopyToAsync(buffer);
                    var bytes = buffer.ToArray();
                    _files[path] = bytes;
                    response.Headers["ETag"] = "\"" + Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant() + "\"";
                    await WriteAsync(response, 200, "", "text/plain");
                    return;
                }
                if (request.HttpMethod == "GET" && path == "/motion-library/catalogue")
                {
                    JArray catalogue;
                    lock (_data) catalogue = MotionLibraryCatalogue();
                    await WriteAsync(response, 200, catalogue.ToString(Formatting.None), "application/json");
                    return;
                }
                if (request.HttpMethod == "GET" && _files.TryGetValue(path, out var file))
                {
                    response.StatusCode = 200;
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = file.Length;
                    await response.OutputStream.WriteAsync(file);
                    response.Close();
                    return;
                }
                await WriteAsync(response, 404, "Not found", "text/plain");
            }
            catch (Exception e)
            {
                try { await WriteAsync(response, 500, e.Message, "text/plain"); } catch (Exception) { }
            }
        }

        private async Task HandleSignInAsync(HttpListenerContext context, string path)
        {
            var text = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            if (path.EndsWith("/oauth2/revoke"))
            {
                SignIn.Revoke(System.Web.HttpUtility.ParseQueryString(text)["token"]);
                await WriteAsync(context.Response, 200, "", "text/plain");
                return;
            }
            var action = (context.Request.Headers["X-Amz-Target"] ?? "").Split('.').Last();
            try
            {
                var result = SignIn.Handle(action, string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text));
                await WriteAsync(context.Response, 200, result.ToString(Formatting.None), "application/x-amz-json-1.1");
            }
            catch (SignInException e)
            {
                await WriteAsync(context.Response, 400, new JObject { ["__type"] = e.Type, ["message"] = e.Message }.ToString(Formatting.None), "application/x-amz-json-1.1");
            }
        }

        private string UserFrom(HttpListenerRequest request)
        {
            var token = request.Headers["Authorization"];
            if (token != null && token.StartsWith("Bearer ")) token = token.Substring(7);
            return SignIn.UserIdFromAccessToken(token);
        }

        private static async Task WriteAsync(HttpListenerResponse response, int status, string text, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }

        /// <summary>
        /// Runs every root field of the document and answers {data} or {data: null, errors}.
        /// </summary>
        public JObject Execute(string query, JObject variables, string userId, bool isPublic)
        {
            try
            {
                var data = new JObject();
                foreach (var field in GraphQLDocument.Parse(query, variables))
                {
                    if (!_operations.TryGetValue(field.Name, out var operation))
                        throw new GraphQLException("Validation error: unknown field " + field.Name);
                    if (userId == null && !isPublic)
                        throw new GraphQLException("Not Authorized to access " + field.Name);
                    JToken result;
                    lock (_data)
                        result = operation(new Call(field, userId));
                    data[field.Name] = result?.DeepClone() ?? JValue.CreateNull();
                }
                return new JObject { ["data"] = data };
            }
            catch (Exception e) when (e is GraphQLException || e is FormatException || e is ArgumentException)
            {
                return new JObject { ["data"] = null, ["errors"] = new JArray(new JObject { ["message"] = e.Message }) };
            }
        }

        #region Subscriptions over websocket (graphql-ws: connection_init, start, stop; connection_ack, data)

        private class Subscription
        {
            public WebSocket Socket;
            public string Id;
            public GraphQLField Field;
            public SemaphoreSlim SendLock;
        }

        private async Task HandleWebSocketAsync(HttpListenerContext context)
        {
            var wsContext = await context.AcceptWebSocketAsync("graphql-ws");
            var socket = wsContext.WebSocket;
            var sendLock = new SemaphoreSlim(1, 1);
            var mine = new List<Subscription>();
            try
            {
                while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
                {
                    var message = await ReceiveAsync(socket);
                    if (message == null) break;
                    var type = (string)message["type"];
                    if (type == "connection_init")
                        await SendAsync(socket, sendLock, new JObject { ["type"] = "connection_ack" });
                    else if (type == "start")
                    {
                        var payload = (JObject)message["payload"];
                        // The realtime clients wrap the request as a JSON string in "data".
                        if (payload["data"]?.Type == JTokenType.String)
                            payload = JObject.Parse((string)payload["data"]);
                        var field = GraphQLDocument.Parse((string)payload["query"], payload["variables"] as JObject).First();
                        var subscription = new Subscription { Socket = socket, Id = (string)message["id"], Field = field, SendLock = sendLock };
                        mine.Add(subscription);
                        _subscriptions[subscription] = 0;
                    }
                    else if (type == "stop")
                        foreach (var s in mine.Where(s => s.Id == (string)message["id"]).ToList())
                            _subscriptions.TryRemove(s, out _);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                foreach (var s in mine) _subscriptions.TryRemove(s, out _);
                socket.Dispose();
            }
        }

        /// <summary>
        /// Sends the value to every subscription on that field whose arguments all equal the
        /// value's fields of the same names.
        /// </summary>
        public void Publish(string fieldName, JObject value)
        {
            foreach (var s in _subscriptions.Keys)
            {
                if (!string.Equals(s.Field.Name, fieldName, StringComparison.OrdinalIgnoreCase)) continue;
                if (s.Field.Arguments.Properties().Any(a => (string)value[a.Name] != (string)a.Value)) continue;
                var message = new JObject
                {
                    ["id"] = s.Id,
                    ["type"] = "data",
                    ["payload"] = new JObject { ["data"] = new JObject { [s.Field.Name] = value.DeepClone() } }
                };
                _ = SendAsync(s.Socket, s.SendLock, message);
            }
        }

        private static async Task SendAsync(WebSocket socket, SemaphoreSlim sendLock, JObject message)
        {
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // A closed socket drops its messages.
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task<JObject> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[8192];
            using var stream = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, _cts.Token);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return JObject.Parse(Encoding.UTF8.GetString(stream.ToArray()));
        }

        #endregion

        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }

    public class GraphQLException : Exception
    {
        public GraphQLException(string message) : base(message) { }
    }

    /// <summary>
    /// One root field being answered: its arguments and the signed-in user's id (null on the
    /// public API).
    /// </summary>
    public class Call
    {
        public GraphQLField Field { get; }
        public JObject Args => Field.Arguments;
        public JObject Input => Args["input"] as JObject ?? new JObject();
        public string UserId { get; }

        public Call(GraphQLField field, string userId)
        {
            Field = field;
            UserId = userId;
        }
    }
}
