/*
 * Adds serialization on top of DataReceiver. The non-generic class serializes outgoing objects in
 * Send. The generic subclass deserializes each received packet to T and raises onDataProcessed
 * with the sender's endpoint. SetSerializer swaps the serializer for both directions from the next
 * call on.
 */
using Entities.Connection.DataTransport;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes.LiveInputFrames;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    public class ProcessDataReceiver<T> : ProcessDataReceiver, IDataTransportProcessor<T> where T : class
    {
        public event EventHandler<DataTransportResult<T>> onDataProcessed;

        public ProcessDataReceiver(IDataSerializer serializer, IDataTransport transport, CancellationToken token = default) : base(serializer, transport, token)
        {

        }

        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);
            // Skips deserialization when nothing is subscribed.
            if (onDataProcessed == null) return;

            T instance = serializer.Deserialize<T>(data.data);
            onDataProcessed?.Invoke(this, new DataTransportResult<T>(instance, data.endPoint));
        }
    }

    public class ProcessDataReceiver : DataReceiver
    {
        protected IDataSerializer serializer { get; private set; }
        public int lastNumberOfBytesSend { get; private set; } = 0; 

        public ProcessDataReceiver(IDataSerializer serializer, IDataTransport transport, CancellationToken token = default) : base(transport, token)
        {
            this.serializer = serializer;
        }

        public async Task<bool> Send(object instance, IPEndPoint endPoint)
        {
            byte[] bytes = serializer.Serialize(instance);
            // Recorded before sending, so it holds the serialized size even when the transport
            // reports failure.
            lastNumberOfBytesSend = bytes.Length;
            return await Transport.Send(bytes, endPoint);
        }

        public void SetSerializer(IDataSerializer serializer) => this.serializer = serializer;        
    }
}
