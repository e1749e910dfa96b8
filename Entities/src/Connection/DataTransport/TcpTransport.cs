/*
 * Receives whole messages over TCP, where each accepted connection carries exactly one payload
 * that ends when the peer closes the connection. There is no length prefix. StartListening creates
 * and starts the listener before starting the listening thread. ListenTransportInThread blocks
 * until a client connects, then hands that client to the thread pool, which reads until end of
 * stream and raises onDataReceived with the bytes and the sender's endpoint. Sending mirrors this
 * by opening a fresh connection for each message, writing the bytes and closing the connection.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    public class TcpTransport : DataTransportThread
    {
        /// <summary>
        /// Created by StartListening and set to null by Abort; ListenTransportInThread returns at
        /// once while it is null.
        /// </summary>
        private TcpListener _listener;

        public override event EventHandler<DataTransportResult> onDataReceived;

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            // A null ipAddress binds to all interfaces.
            _listener = new TcpListener(ipAddress ?? IPAddress.Any, port);
            _listener.Start();

            StartListeningThread(token);
            return true;
        }

        /// <summary>
        /// Stops the listener but keeps the reference, whereas Abort also closes the underlying
        /// socket and clears the field.
        /// </summary>
        protected override void Close()
        {
            _listener?.Stop();
        }

        protected override void Abort()
        {
            _listener?.Stop();
            _listener?.Server?.Close();
            _listener = null;
        }

        /// <summary>
        /// Each call opens its own connection, and the receiver treats the connection's close as
        /// the end of the payload.
        /// </summary>
        public override  Task<bool> Send(byte[] data, IPEndPoint endPoint)
        {
            return StartClient(data, endPoint);
        }

        //https://docs.microsoft.com/en-us/dotnet/standard/io/asynchronous-file-i-o
        //https://docs.microsoft.com/en-us/dotnet/api/system.threading.threadpool?view=netframework-4.8

        protected override void ListenTransportInThread(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;
            // Returns quietly when StartListening has not run, Abort has cleared the listener, or
            // listening has stopped.
            if (_listener == null || !isListening)
                return;
            
            TcpClient client;
            try
            {
                // Blocks until a client connects; stopping the listener makes this throw, and the
                // error is wrapped, logged and rethrown to the caller.
                client = _listener.AcceptTcpClient();
            }
            catch (Exception e)
            {
                var ex = new DataTransportException("TCPTransport: " + e.Message, e);
                Logger.Error(ex, ex.Message);
                throw ex;
            }
            
            // The async lambda runs as a fire-and-forget work item, so this method returns right
            // after accepting; the inner try catches every failure, because nothing awaits the
            // lambda.
            ThreadPool.QueueUserWorkItem(async o =>
            {
                try
                {
                    using (client)
                    {
                        int bufferSize = 1024;
                        // ArrayPool may hand back an array larger than 1024 bytes, so all later
                        // size math uses buffer.Length rather than bufferSize.
                        byte[] buffer = ArrayPool<byte>.Shared.Rent(bufferSize);

                        using (var stream = client.GetStream()){
                            int bytesBuffered = 0;
                            int bytesRead;
                            do
                            {
                                token.ThrowIfCancellationRequested();


                                int bytesRemaining = buffer.Length - bytesBuffered;
                                // Grows the buffer only when it is completely full, so ReadAsync
                                // always gets a positive count.
                                if (bytesRemaining == 0)
                                    bytesRemaining = DoubleBuffer(bytesRemaining, bytesBuffered, ref buffer);

                                bytesRead =
                                    await stream.ReadAsync(buffer, bytesBuffered, bytesRemaining, token);
                                // A zero-byte read means the peer has closed its side, which marks
                                // the end of the message.
                                if (bytesRead == 0) // TCP READ SIGNALS EOS WITH 0
                                {
                                    break;
                                }
                                
                                bytesBuffered += bytesRead;
                            } while (bytesRead != 0 && !token.IsCancellationRequested);

                            // Copies only the filled bytes into an exactly sized array, so event
                            // handlers receive storage that does not belong to the pool.
                            byte[] data = new byte[bytesBuffered];
                            Array.Copy(buffer, 0, data, 0, bytesBuffered);

                            // Raised on a thread-pool thread, so handlers for different
                            // connections can run concurrently.
                            onDataReceived?.Invoke(this, new DataTransportResult(data, client.Client.RemoteEndPoint as IPEndPoint));
                        }
                    }
                }
                catch (Exception ex){
                    Logger.Error(ex, "[TCPTramsport]: Queued listening thread threw exception");
                }
            });
        }

        /// <summary>
        /// Rents an array of at least twice the current length, copies the old contents and returns
        /// the old array to the pool. For example, with 1024 of 1024 bytes buffered it rents at
        /// least 2048 bytes and returns 1024 or more remaining. The incoming bytesRemaining value
        /// is ignored and recomputed.
        /// </summary>
        int DoubleBuffer(int bytesRemaining, int bytesBuffered, ref byte[] buffer)
        {
            // Exponentially grow for capacity.
            var nextBuffer = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
            // copy contents of this buffer so far to the new buffer.
            Buffer.BlockCopy(buffer, 0, nextBuffer, 0, buffer.Length);
            // Return old buffer to the pool. Do not clear it!
            ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
            buffer = nextBuffer; // assign nextbuffer to the old buffer
            bytesRemaining = buffer.Length - bytesBuffered; // re-calculate remaining (resets back to the rest of partial buffers multiplied by 2 in size).
            return bytesRemaining;
        }


        /// <summary>
        /// Uses an IPv4 socket only; any connect or write error is rethrown as a
        /// DataTransportException, and false is returned only when the stream cannot be written.
        /// </summary>
        static async Task<bool> StartClient(byte[] data, IPEndPoint endPoint){
            try
            {
                using (var sender = new TcpClient(AddressFamily.InterNetwork))
                {
                    await sender.ConnectAsync(endPoint.Address, endPoint.Port);
                    using (NetworkStream stream = sender.GetStream())
                    {
                        if (stream.CanWrite) {
                            await stream.WriteAsync(data, 0, data.Length);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var exception = new DataTransportException(e.Message, e);
                throw exception;
            }

            return false;
        }
    }
}
