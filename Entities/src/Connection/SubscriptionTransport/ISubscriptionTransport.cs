using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Entities.Connection.SubscriptionTransport
{
    /// <summary>
    /// A publish/subscribe transport: handlers are registered per topic and data is sent to a topic.
    /// </summary>
    public interface ISubscriptionTransport
    {
        Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler);

        Task<bool> Unsubscribe(string topicFilter);

        Task<bool> Send(byte[] data, Dictionary<string, string> metadata, SubscriptionOptions options);

        Task Abort();
    }
}
