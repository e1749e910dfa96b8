using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// A transport that listens on a port and raises the raw bytes it receives, and sends raw bytes
    /// to an endpoint.
    /// </summary>
    public interface IDataTransport
    {
        bool isListening { get; }

        event EventHandler<DataTransportResult> onDataReceived;

        bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null);

        Task<bool> StopListening();

        Task<bool> Send(byte[] data, IPEndPoint endPoint);
    }
}
