/*
 * Value types that pair a received payload with the remote endpoint it came from, one holding raw
 * bytes and one holding an already typed payload.
 */
using System.Net;


namespace Entities.Connection.DataTransport
{
    public struct DataTransportResult
    {
        public byte[] data;
        public IPEndPoint endPoint;

        public DataTransportResult(byte[] data, IPEndPoint endPoint)
        {
            this.data = data;
            this.endPoint = endPoint;
        }
    }

    public struct DataTransportResult<T>
    {
        public T data;
        public IPEndPoint endPoint;

        public DataTransportResult(T data, IPEndPoint endPoint)
        {
            this.data = data;
            this.endPoint = endPoint;
        }
    }

}
