/*
 * Exercises the data and subscription transports over loopback. It covers TCP in both directions,
 * HTTP POST bodies and error replies, and MQTT publish and subscribe through an in-process MQTTnet
 * broker. Each test takes a port from Loopback.FreePort and awaits its results through Within,
 * which fails an assertion after five seconds instead of hanging. NextData turns a transport's
 * onDataReceived event into a task. It is attached before listening starts, so the first delivery
 * already has a handler.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities.Connection.DataTransport;
using Entities.Connection.SubscriptionTransport;
using MQTTnet;
using MQTTnet.Server;
using Xunit;
using static Program.Tests.Loopback;

namespace Program.Tests.EntitiesCore
{
    public class TransportTests
    {
        private static async Task<T> Within<T>(Task<T> task)
        {
            // WhenAny completes with whichever task ends first. If the 5 s delay wins, Assert.Same
            // fails, so Result is read only from a task that has already completed.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
            return task.Result;
        }

        private static Task<byte[]> NextData(IDataTransport transport)
        {
            var received = new TaskCompletionSource<byte[]>();
            // TrySetResult keeps the first payload and ignores later ones instead of throwing.
            transport.onDataReceived += (_, r) => received.TrySetResult(r.data);
            return received.Task;
        }

        [Fact]
        public async Task TcpTransportReceivesAndSendsOverLoopback()
        {
            var transport = new TcpTransport();
            var received = NextData(transport);
            int port = FreePort(SocketType.Stream);
            Assert.True(transport.StartListening(port, CancellationToken.None));
            // The client is disposed before the await, so the connection closes after its single
            // write.
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("to transport"));
            }
            Assert.Equal("to transport", Encoding.UTF8.GetString(await Within(received)));
            // StopListening must report success before the transport is reused as a sender.
            Assert.True(await transport.StopListening());

            // Port 0 lets the system choose a port. The accept is started before Send, so the
            // transport's connection has a pending accept waiting for it.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var accepted = peer.AcceptTcpClientAsync();
            Assert.True(await transport.Send(Encoding.UTF8.GetBytes("from transport"), (IPEndPoint)peer.LocalEndpoint));
            using var connection = await Within(accepted);
            var buffer = new byte[64];
            // A single read of up to 64 bytes is relied on to return the whole 14-byte message.
            int read = await connection.GetStream().ReadAsync(buffer);
            peer.Stop();
            Assert.Equal("from transport", Encoding.UTF8.GetString(buffer, 0, read));
        }

        [Fact]
        public async Task HttpTransportRaisesPostedBody()
        {
            var transport = new HttpTransport("127.0.0.1");
            var received = NextData(transport);
            int port = FreePort(SocketType.Stream);
            Assert.True(transport.StartListening(port, CancellationToken.None));
            using var http = new HttpClient();
            // The posted JSON must reach onDataReceived byte for byte, and the reply must be 200
            // with an Access-Control-Allow-Origin header of *.
            var response = await http.PostAsync($"http://127.0.0.1:{port}/", new StringContent("{\"command\":1}"));
            Assert.Equal("{\"command\":1}", Encoding.UTF8.GetString(await Within(received)));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("*", string.Join("", response.Headers.GetValues("Access-Control-Allow-Origin")));
            await transport.StopListening();
        }

        [Fact]
        public async Task MqttTransportPublishesToItsSubscription()
        {
            int port = FreePort(SocketType.Stream);
            // An in-process broker listens on the free port through its default endpoint, and the
            // transport connects to it with the credentials returned by the supplied function.
            using var broker = new MqttServerFactory().CreateMqttServer(
                new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
            await broker.StartAsync();
            using var transport = new MqttTransport("127.0.0.1", port, () => ("transport-key", "transport-secret"), "test-client");
            var received = new TaskCompletionSource<SubscriptionData>();
            var options = new SubscriptionOptions { Topic = "scene/1/changes", Reliable = true };
            // Subscribe comes first, so the later publish on the same topic must be delivered back
            // to this callback.
            Assert.True(await transport.Subscribe(options, d => received.TrySetResult(d)));
            Assert.True(await transport.Send(Encoding.UTF8.GetBytes("change"), new Dictionary<string, string> { { "assetId", "A1" } }, options));
            var data = await Within(received.Task);
            // Both the payload and the assetId metadata must make the round trip through the
            // broker.
            Assert.Equal(("change", "A1"), (Encoding.UTF8.GetString(data.data), data.metaData["assetId"]));
            Assert.True(await transport.Unsubscribe(options.Topic));
            // The broker is stopped only after Unsubscribe and Abort have finished.
            await transport.Abort();
            await broker.StopAsync();
        }

        [Fact]
        public async Task HttpTransportEndsTheRequestWhenHandingItOnFails()
        {
            var transport = new HttpTransport("127.0.0.1");
            // Every delivery throws, so the request can end only through the transport's own
            // handling of the failure.
            transport.onDataReceived += (_, _) => throw new System.InvalidOperationException("not handled");
            int port = FreePort(SocketType.Stream);
            Assert.True(transport.StartListening(port, CancellationToken.None));
            using var http = new HttpClient();
            var request = http.PostAsync($"http://127.0.0.1:{port}/", new StringContent("{\"command\":1}"));
            var done = await Task.WhenAny(request, Task.Delay(5000));
            // Listening is stopped before the asserts, so the listener is shut down whether or not
            // the request finished in time. The request must then have ended with status 500.
            await transport.StopListening();
            Assert.Same(request, done);
            Assert.Equal(HttpStatusCode.InternalServerError, request.Result.StatusCode);
        }
    }
}
