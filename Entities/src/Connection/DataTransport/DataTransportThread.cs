using Serilog;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Base of the transports that listen on a dedicated background thread. The thread calls
    /// ListenTransportInThread over and over until the token is cancelled or listening stops; a
    /// transport unblocks a pending receive in Close.
    /// </summary>
    public abstract class DataTransportThread : IDataTransport
    {
        /// <summary>
        /// How long StopListening waits for the thread to end after Close before calling Abort.
        /// </summary>
        private const int STOP_TIMEOUT_MS = 1000;

        private Thread _thread;

        protected ILogger Logger { get; }

        public bool isListening { get; private set; } = false;

        public abstract event EventHandler<DataTransportResult> onDataReceived;

        protected DataTransportThread()
        {
            Logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext(GetType());
        }

        public abstract bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null);

        public abstract Task<bool> Send(byte[] data, IPEndPoint endPoint);

        /// <summary>
        /// One blocking receive; called in a loop on the listening thread.
        /// </summary>
        protected abstract void ListenTransportInThread(CancellationToken token);

        /// <summary>
        /// Stops the underlying listener so a blocking receive returns.
        /// </summary>
        protected abstract void Close();

        /// <summary>
        /// Tears the listener down when Close did not end the thread in time.
        /// </summary>
        protected abstract void Abort();

        protected void StartListeningThread(CancellationToken token)
        {
            isListening = true;
            token.Register(() => { if (isListening) StopListening(); });

            var thread = new Thread(() => ListenLoop(token))
            {
                IsBackground = true,
                Name = GetType().Name
            };
            _thread = thread;
            thread.Start();
        }

        /// <summary>
        /// Closes the listener at once, then waits for the thread in the background. True once
        /// listening has stopped, also when it had stopped before.
        /// </summary>
        public Task<bool> StopListening()
        {
            if (!isListening) return Task.FromResult(true);
            isListening = false;

            var thread = _thread;
            _thread = null;
            Close();

            return Task.Run(() =>
            {
                if (thread != null && thread != Thread.CurrentThread && !thread.Join(STOP_TIMEOUT_MS))
                {
                    Abort();
                }
                return true;
            });
        }

        private void ListenLoop(CancellationToken token)
        {
            // A thread replaced by a later StartListening leaves the loop even if listening resumed.
            while (isListening && _thread == Thread.CurrentThread && !token.IsCancellationRequested)
            {
                try
                {
                    ListenTransportInThread(token);
                }
                catch (Exception e)
                {
                    // Closing the listener makes a pending receive throw; that is how the loop ends.
                    if (!isListening || token.IsCancellationRequested) break;
                    Logger.Error(e, $"[{GetType().Name}] listening failed: {e.Message}");
                }
            }
        }
    }
}
