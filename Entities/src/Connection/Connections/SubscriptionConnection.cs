/*
 * Wraps a subscription transport and a data serializer into one publish/subscribe connection. Send
 * turns an object into bytes with the serializer, then passes the bytes to the transport along
 * with optional metadata and options. Subscribe registers handlers with the transport, and the
 * generic subclass deserializes each payload into T before calling the handler. The serializer and
 * transport can both be replaced after construction, and Dispose aborts the current transport.
 */
using Entities.Connection.DataTransport;
using Entities.Connection.SubscriptionTransport;
using Entities.Persistence.Serializer;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Entities.Connection.Connections
{
    /// <summary>
    /// Generic variant that turns raw payloads into T objects, using the serializer held by the
    /// base class.
    /// </summary>
    public class SubscriptionConnection<T> : SubscriptionConnection where T : class
    {

        /// <summary>
        /// Raised by OnDataReceived after the raw bytes have been deserialized into T.
        /// </summary>
        public event EventHandler<T> onObjectReceived;

        public SubscriptionConnection(IDataSerializer serializer, ISubscriptionTransport transport) : base(serializer, transport) { }

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<T> handler)
        {
            // The lambda reads the serializer property on every message, so a later SetSerializer
            // call also affects subscriptions made before it.
            return await transport.Subscribe(options, subscriptionData =>
            {
                var obj = serializer.Deserialize<T>(subscriptionData.data);
                handler.Invoke(obj);
            });
        }

        /// <summary>
        /// Convenience overload that subscribes to the topic with Reliable set to true.
        /// </summary>
        public async Task<bool> Subscribe(string topic, Action<T> handler)
        {
            return await Subscribe(new SubscriptionOptions
            {
                Topic = topic,
                Reliable = true
            }, handler);
        }

        /// <summary>
        /// Runs the base hook first, then deserializes the payload; the deserialization happens
        /// even when onObjectReceived has no subscribers.
        /// </summary>
        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);
            var obj = serializer.Deserialize<T>(data.data);
            onObjectReceived?.Invoke(this, obj);
        }
    }


    /// <summary>
    /// Utility class that holds information about how to connect to a remote host, or how to host a service so that
    /// Others may connect - serializer, transport, url and port. 
    /// </summary>
    public class SubscriptionConnection : IDisposable
    {

        /// <summary>
        /// Defines de serializer type that will be used to serialize responses to clients and deserialize client requests. 
        /// </summary>
        protected IDataSerializer serializer { get; private set; }

        /// <summary>
        /// Defines the data transport that will be used to transmit entities to the remote endpoint. 
        /// </summary>
        protected ISubscriptionTransport transport { get; private set; }

        /// <summary>
        /// Abort tolerates a null transport through the null-conditional call, whereas Subscribe,
        /// Unsubscribe and Send dereference it directly.
        /// </summary>
        public SubscriptionConnection(IDataSerializer serializer, ISubscriptionTransport transport)
        {
            this.serializer = serializer;
            this.transport = transport;
        }

        public void Abort()
        {
            transport?.Abort();
        }

        /// <summary>
        /// Disposing only aborts the transport; the serializer is left untouched.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler)
        {
            return await transport.Subscribe(options, handler);
        }

        public async Task<bool> Subscribe(string topic, Action<SubscriptionData> handler)
        {
            return await Subscribe(new SubscriptionOptions { Topic = topic, Reliable = true }, handler);
        }

        public async Task<bool> Unsubscribe(string topic)
        {
            return await transport.Unsubscribe(topic);
        }

        /// <summary>
        /// Delegates to Unsubscribe with a null topic, leaving it to the transport to treat null as
        /// every topic.
        /// </summary>
        public async Task<bool> UnsubscribeAll()
        {
            return await Unsubscribe(null);
        }

        /// <summary>
        /// The return value is the transport's success flag; serialization happens before the
        /// transport is involved, so a serializer failure means nothing is sent.
        /// </summary>
        public async Task<bool> Send(object instance, Dictionary<string, string> metadata, SubscriptionOptions options)
        {
            var bytes = serializer.Serialize(instance);
            return await transport.Send(bytes, metadata, options);
        }

        public async Task<bool> Send(object instance, SubscriptionOptions options, string assetId)
        {
            // Puts assetId into a one-entry metadata dictionary under the key "assetId".
            return await Send(instance, new Dictionary<string, string> { { "assetId", assetId } }, options);
        }

        public async Task<bool> Send(object instance, SubscriptionOptions options)
        {
            // Sends with null metadata.
            return await Send(instance, null, options);
        }

        public void SetSerializer(IDataSerializer serializer) => this.serializer = serializer;
        /// <summary>
        /// Only replaces the reference: subscriptions registered on the previous transport stay
        /// with it, and it is not aborted.
        /// </summary>
        public void SetTransport(ISubscriptionTransport transport) => this.transport = transport;

        /// <summary>
        /// Empty hook for subclasses; the generic subclass overrides it to deserialize the payload
        /// and raise its typed event.
        /// </summary>
        protected virtual void OnDataReceived(DataTransportResult data)
        {

        }
    }
}
