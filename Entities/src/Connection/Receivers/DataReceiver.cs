/*
 * Wraps an IDataTransport so callers can start and stop listening on a port and get each received
 * packet as an event. StartListening builds a linked cancellation source from a fresh internal
 * source and the token given at construction. It passes that token to the transport and subscribes
 * to the transport's event. Abort cancels the internal source, unsubscribes and stops the
 * transport. Each packet goes first to the virtual OnDataReceived hook, where subclasses
 * deserialize it, and then to onDataReceived subscribers.
 */
using Entities.Abstractions.Helper;
using Entities.Connection.DataTransport;
using Serilog;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    public class DataReceiver : IDataReceiver<DataTransportResult>
    {
        public bool isListening { get; private set; } = false;

        protected IDataTransport Transport { get; private set; } = null;
        public event EventHandler<DataTransportResult> onDataReceived;

        /// <summary>
        /// Links _internalSource, which Abort cancels, with _externalSource, so the transport's
        /// token is cancelled by either one.
        /// </summary>
        private CancellationTokenSource _linkedSource = null;
        private CancellationTokenSource _internalSource = null;
        private readonly CancellationToken _externalSource = default;

        private readonly ILogger _logger;

        public DataReceiver(IDataTransport transport, CancellationToken token = default)
        {
            _logger = Logger.GetLogger<DataReceiver>();

            _externalSource = token;
            Transport = transport;
        }

        public Task<bool> StartListening(int port)
        {
            // A second call while listening does nothing, so the handler is never attached to the
            // transport twice.
            if (isListening) return Task.FromResult(true);

            // Sources from an earlier run are disposed and replaced, because a cancelled source
            // cannot be reset for reuse.
            _internalSource?.Dispose();
            _internalSource = new CancellationTokenSource();

            _linkedSource?.Dispose();
            _linkedSource = CancellationTokenSource.CreateLinkedTokenSource(_internalSource.Token, _externalSource);

            // On failure isListening stays false and no handler is attached, so StartListening can
            // simply be called again.
            if (!this.Transport.StartListening(port, _linkedSource.Token))
            {
                _logger.Error("Transporter failed to start listening.");
                return Task.FromResult(false);
            }

            Transport.onDataReceived += Transport_onDataReceived;
            isListening = true;

            return Task.FromResult(true);
        }

        public async Task<bool> Abort()
        {
            isListening = false;
            _internalSource?.Cancel();

            // Returns the transport's StopListening result, or false when there is no transport.
            if (Transport != null)
            {
                Transport.onDataReceived -= Transport_onDataReceived;
                return await Transport.StopListening();
            }

            return false;
        }

        public virtual void Dispose()
        {
            this.Abort();
            _internalSource?.Dispose();
            _linkedSource?.Dispose();
        }

        public async Task SendBytes(byte[] bytes, IPEndPoint endPoint)
        {
            await Transport.Send(bytes, endPoint);
        }

        protected virtual void OnDataReceived(DataTransportResult data)
        {

        }

        /// <summary>
        /// The subclass hook runs before outside subscribers, so a subclass's processed event fires
        /// before onDataReceived for the same packet.
        /// </summary>
        private void Transport_onDataReceived(object sender, DataTransportResult e)
        {
            OnDataReceived(e);
            onDataReceived?.Invoke(this, e);
        }
    }
}
