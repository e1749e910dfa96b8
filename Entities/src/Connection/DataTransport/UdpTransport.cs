/*
 * Receives UDP datagrams on a bound port, raises each one with its sender's endpoint, and sends
 * datagrams to an endpoint. StartListening opens and binds the socket, then starts the base
 * class's listening thread. Each call of ListenTransportInThread starts one asynchronous receive
 * and blocks on _messageEvent until ReceiveCallback sets it or the token is cancelled. Close and
 * Abort also set the event to release a blocked wait; Close also clears _client and closes the
 * socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// UDP implementation of Data transport. Every datagram received on the port is raised whole
    /// through onDataReceived; Send uses the listening socket when there is one.
    /// </summary>
    public class UdpTransport : DataTransportThread
    {
        /// <summary>
        /// Null until StartListening succeeds and again after Close; readers copy it to a local
        /// first, so a concurrent Close can't null it mid-use.
        /// </summary>
        private UdpClient _client;

        private bool _broadcastListener = false;

        /// <summary>
        /// Reset before each receive; set when that receive completes or when Close or Abort wakes
        /// the listening thread.
        /// </summary>
        private readonly ManualResetEventSlim _messageEvent = new ManualResetEventSlim(false);

        public override event EventHandler<DataTransportResult> onDataReceived;

        /// <summary>
        /// Enables broadcast on the socket opened by the next StartListening.
        /// </summary>
        public void SetBroadcastListenerState(bool state)
        {
            _broadcastListener = state;
        }

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            try
            {
                _client = new UdpClient(AddressFamily.InterNetwork);
                // Lets more than one socket bind the same port.
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _client.EnableBroadcast = _broadcastListener;
                // A null ipAddress binds every local IPv4 interface.
                _client.Client.Bind(new IPEndPoint(ipAddress ?? IPAddress.Any, port));
            }
            catch (Exception e)
            {
                Logger.Error(e, $"UdpTransport failed to open port {port}: {e.Message}");
                // Bind can fail after the client exists, for example when the port is taken, so it
                // is disposed and cleared before Send could use it.
                _client?.Dispose();
                _client = null;
                return false;
            }

            StartListeningThread(token);
            return true;
        }

        public override async Task<bool> Send(byte[] data, IPEndPoint endPoint)
        {
            try
            {
                var client = _client;
                if (client != null)
                {
                    // Sending from the bound socket makes the datagram leave from the listening
                    // port; broadcast stays enabled on it afterwards.
                    client.EnableBroadcast = true;
                    return await client.SendAsync(data, data.Length, endPoint) == data.Length;
                }

                // With no listening socket, a short-lived client sends from an ephemeral port.
                using (var sender = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true })
                {
                    return await sender.SendAsync(data, data.Length, endPoint) == data.Length;
                }
            }
            catch (Exception e)
            {
                throw new DataTransportException($"UdpTransport failed to send to {endPoint}", e);
            }
        }

        protected override void ListenTransportInThread(CancellationToken token)
        {
            var client = _client;
            if (client == null || token.IsCancellationRequested || !isListening)
                return;

            var state = new UdpState
            {
                client = client,
                endPoint = new IPEndPoint(IPAddress.Any, 0),
                transport = this,
                messageEvent = _messageEvent,
                logger = Logger,
                token = token
            };

            // Must come before BeginReceive; otherwise a Set left from the previous receive would
            // let Wait return at once.
            _messageEvent.Reset();
            client.BeginReceive(ReceiveCallback, state);
            // Throws OperationCanceledException when the token is cancelled.
            _messageEvent.Wait(token);
        }

        private static void ReceiveCallback(IAsyncResult result)
        {
            var state = (UdpState)result.AsyncState;
            try
            {
                byte[] data = state.client.EndReceive(result, ref state.endPoint);
                if (!state.IsCanceled())
                    state.transport.onDataReceived?.Invoke(state.transport, new DataTransportResult(data, state.endPoint));
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed while waiting: listening has stopped.
            }
            catch (Exception e)
            {
                if (!state.IsCanceled())
                    state.logger.Error(e, $"UdpTransport receive failed: {e.Message}");
            }
            finally
            {
                // In finally so the listening thread is released even when the receive fails.
                state.messageEvent.Set();
            }
        }

        protected override void Close()
        {
            var client = _client;
            // Closing ends the pending receive with ObjectDisposedException, which ReceiveCallback
            // treats as a stop.
            _client = null;
            client?.Close();
            _messageEvent.Set();
        }

        protected override void Abort()
        {
            // Wakes the listening thread without closing the socket.
            _messageEvent.Set();
        }
    }
}
