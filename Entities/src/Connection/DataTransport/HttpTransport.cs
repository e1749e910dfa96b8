/*
 * Receives HTTP request bodies through an HttpListener and passes each one, with the sender's
 * endpoint, to the onDataReceived subscribers. StartListening must run first. It builds the
 * listener, registers the prefixes and starts the listener. Only then does it start the base
 * class's listening thread, which calls ListenTransportInThread. Close and Abort stop that same
 * shared listener. Send is not supported, so data only goes back as the reply to a request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Thrown for transport failures, with the underlying exception kept as the inner exception.
    /// </summary>
    public class DataTransportException : Exception
    {
        public DataTransportException() : base() { }

        public DataTransportException(string message) : base(message) { }

        public DataTransportException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Http implementation of Data transport
    /// </summary>
    public class HttpTransport : DataTransportThread
    {
        private HttpListener _listener;

        private string _uriPrefix;

        private readonly string _url;
        private readonly Persistence.Serializer.IDataSerializer _assetSerializer;

        public override event EventHandler<DataTransportResult> onDataReceived;

        /// <summary>
        /// When true, StartListening also registers one prefix per local IPv4 address. It is read
        /// only at start, so it must be set before StartListening.
        /// </summary>
        bool _setAllLocalPrefixes = false;

        public HttpTransport(string url)
        {
            _url = url;
        }

        protected override void Close()
        {
            _listener?.Stop();
        }

        protected override void Abort()
        {
            _listener?.Stop();
            _listener?.Close();
        }

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            _listener = new HttpListener();
            _uriPrefix = $"http://{_url}:{port}/";
            if(_setAllLocalPrefixes)
            {
                foreach (var ip in NetworkHelper.GetAllLocalIPv4().Where(x => x.AddressFamily == AddressFamily.InterNetwork))
                    _listener.Prefixes.Add($"http://{ip}:{port}/");
            }
            
            // The local-address loop may already have added this exact prefix, so it is added only
            // if missing, keeping the collection free of duplicates.
            if (!_listener.Prefixes.Contains(_uriPrefix)) 
                _listener.Prefixes.Add(_uriPrefix);
            try
            {
                _listener.Start();
                Logger.Information($"HttpTrasport started on {port} and {_url}.");
                if(_setAllLocalPrefixes)
                {
                    Logger.Information("Local prefixes included");
                    foreach (var p in _listener.Prefixes)
                    {
                        Logger.Information("\t" + p);
                    }
                }
            }
            catch (Exception e)
            {
                var ex = new DataTransportException($"Failed to start listener in HTTP transport on port {port}", e);
                Logger.Verbose(ex, ex.Message);
                // A failed start is logged and rethrown, so the listening thread is never started
                // and the method never returns false.
                throw ex;
            }
            
            StartListeningThread(token);
            return true;
        }

        public void SetAllIntraNetworkPrefixes(bool state = true)
        {
            _setAllLocalPrefixes = state;
        }

        #region DataTransportThread Overrides

        public override Task<bool> Send(byte[] payload, IPEndPoint endPoint)
        {
            throw new NotImplementedException("[HttpTrasport]: The listener answers each request itself once onDataReceived has run; nothing is sent otherwise!");
        }

        protected override void ListenTransportInThread(CancellationToken token)
        {
            // Returns without waiting once cancellation is requested or Close/Abort has stopped
            // the listener.
            if (token.IsCancellationRequested || !_listener.IsListening)
                return;
            HttpListenerContext context = null;
            try
            {
                // Blocks until one request arrives. Stopping the listener from another thread ends
                // this wait with an exception, which goes to the catch below.
                context = _listener.GetContext();
                context.Response.ContentType = "application/json";
                context.Response.SendChunked = false;
                // These headers let browser pages from any origin post to this listener.
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Accept, Origin, Content-type");
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // The whole request body is buffered first, so handlers get a complete byte array
                // rather than a stream.
                onDataReceived?.Invoke(this, new DataTransportResult(body.ToArray(), context.Request.RemoteEndPoint));
                // The response is closed only after every handler has returned, so the client
                // waits while the handlers run.
                context.Response.Close();
            }
            catch (Exception e)
            {
                // A request taken but not answered is answered as failed, so its client does not
                // wait on it.
                if (context != null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    context.Response.Close();
                }
                var ex = new DataTransportException($"Failed to listen to HTTP transport in http transport with port: {_listener.Prefixes}", e);
                Logger.Verbose(ex, ex.Message);
                // The failure is rethrown, so a single bad request ends this call with a
                // DataTransportException.
                throw ex;
            }
        }

        #endregion
    }
}
