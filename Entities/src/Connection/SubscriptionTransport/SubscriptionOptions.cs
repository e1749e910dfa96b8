/*
 * Topic to subscribe or publish to, and whether to ask for a reliable quality-of-service level.
 */
namespace Entities.Connection.SubscriptionTransport
{
    public class SubscriptionOptions
    {
        public string Topic { get; set; }
        public bool Reliable { get; set; }
    }
}
