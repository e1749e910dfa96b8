/*
 * Publishes and subscribes byte payloads with string metadata over an MQTT 5 broker using MQTTnet.
 * The constructors that take a server create one client. Subscribe and Send connect on demand
 * through EnsureConnected, which shares one pending connect task among callers until the client
 * disconnects. Incoming messages are routed by exact topic to one handler per topic, with MQTT
 * user properties copied into SubscriptionData.metaData. Send does the reverse, turning metadata
 * into user properties. Subscribe, Unsubscribe and Send report failures by returning false instead
 * of throwing.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Collections.Generic;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Serilog;
using Entities.Abstractions.Helper;
using System.Buffers;
using System.Security.Authentication;
using MQTTnet.Formatter;

namespace Entities.Connection.SubscriptionTransport
{
    /// <summary>
    /// Payload bytes of one received message plus its MQTT user properties by name; a later
    /// property with the same name overwrites an earlier one.
    /// </summary>
    public struct SubscriptionData
    {
        public byte[] data;
        public Dictionary<string, string> metaData;
        public SubscriptionData(byte[] data, Dictionary<string, string> metaData)
        {
            this.data = data;
            this.metaData = metaData;
        }
    }

    public class MqttTransport : ISubscriptionTransport, IDisposable
    {
        /// <summary>
        /// Called on each new connection attempt to supply the broker username and password.
        /// </summary>
        public delegate (string key, string secret) CredentialsHandler();
        public CredentialsHandler credentials { get; set; }

        private IMqttClient client;
        /// <summary>
        /// Pending or completed connect, shared so that concurrent callers await the same attempt;
        /// the disconnect handler clears it so the next call starts a new connect.
        /// </summary>
        private Task<MqttClientConnectResult> connectionTask;
        private string clientId;
        private string server;
        private int port;
        /// <summary>
        /// One handler per exact topic string; a message whose topic only matches a wildcard filter
        /// finds no entry and is dropped.
        /// </summary>
        private Dictionary<string, Action<SubscriptionData>> subscriptionHandlers = new();

        private readonly ILogger _logger;

        public MqttTransport()
        {
            _logger = Logger.GetLogger<MqttTransport>();
        }

        public MqttTransport(string server, int port, CredentialsHandler credentials, string clientId = null)
            : this(server, port, clientId) => this.credentials = credentials;

        public MqttTransport(string server, int port, string clientId = null) : this()
        {

            this.server = server;
            this.port = port;
            this.clientId = clientId;

            var factory = new MqttClientFactory();
            this.client = factory.CreateMqttClient();
            // Runs inside the client's receive callback; the payload is copied to a new array so
            // the handler can keep it.
            client.ApplicationMessageReceivedAsync += e => {
                if (subscriptionHandlers.ContainsKey(e.ApplicationMessage.Topic))
                {
                    var metadata = new Dictionary<string, string>();
                    e.ApplicationMessage.UserProperties?.ForEach(prop =>
                    {
                        metadata[prop.Name] = prop.Value;
                    });
                    subscriptionHandlers[e.ApplicationMessage.Topic].Invoke(
                        new SubscriptionData(e.ApplicationMessage.Payload.ToArray(), metadata)
                    );
                }
                return Task.CompletedTask;
            };

            client.DisconnectedAsync += e =>
            {
                connectionTask = null;
                return Task.CompletedTask;
            };
        }

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler)
        {
            try
            {
                var connectResult = await EnsureConnected();
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
                {
                    return false;
                }

                // The handler is registered before the broker confirms, so messages arriving
                // during SubscribeAsync are delivered. A new handler for the same topic replaces
                // the old one, and it stays registered even when the grant fails.
                subscriptionHandlers[options.Topic] = handler;

                var result = await client.SubscribeAsync(options.Topic, QosLevel(options.Reliable));

                foreach (var item in result.Items)
                {
                    // True only when the broker grants exactly the requested level, QoS 1 for
                    // reliable and QoS 0 otherwise; a downgraded grant gives false.
                    if (item.TopicFilter.Topic == options.Topic)
                        return options.Reliable ? 
                            item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS1 :
                            item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS0;
                }

                return false;

            }
            catch (Exception e)
            {
                _logger.Error("There was an error subsribing to topic:" + options.Topic);
                _logger.Error(e, e.Message);
                return false;
            }
        }

        public async Task<bool> Unsubscribe(string topicFilter)
        {
            // When disconnected, nothing changes, handlers included, and false is returned.
            if (client.IsConnected)
            {
                string topic = topicFilter;
                // A null filter clears all handlers and unsubscribes from "#", the MQTT
                // multi-level wildcard.
                if (topicFilter == null)
                {
                    subscriptionHandlers.Clear();
                    topic = "#";
                }
                else
                {
                    if (subscriptionHandlers.ContainsKey(topicFilter))
                    {
                        subscriptionHandlers.Remove(topicFilter);
                    }
                }

                // Handlers are removed locally before the broker call, so messages stop reaching
                // them even if the unsubscribe fails; cancellation and timeout are swallowed and
                // end in false.
                try
                {
                    var result = await client.UnsubscribeAsync(topic);
                    foreach (var item in result.Items)
                    {
                        if (item.TopicFilter == topic)
                        {
                            return item.ResultCode == MqttClientUnsubscribeResultCode.Success;
                        }
                    }
                }
                catch (TaskCanceledException)
                {

                }
                catch (MQTTnet.Exceptions.MqttCommunicationTimedOutException)
                {

                }
                catch (Exception e)
                {
                    _logger.Error("There was an error unsubsribing from topic:" + topicFilter );
                    _logger.Error(e, e.Message);
                    return false;
                }
            }

            return false;
        }

        public async Task<bool> Send(byte[] data, Dictionary<string, string> metadata, SubscriptionOptions options)
        {
            try
            {
                var connectResult = await EnsureConnected();
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
                {
                    return false;
                }

                var message = new MqttApplicationMessage
                {
                    Topic = options.Topic,
                    PayloadSegment = data,
                    QualityOfServiceLevel = options.Reliable ? MqttQualityOfServiceLevel.ExactlyOnce : MqttQualityOfServiceLevel.AtMostOnce
                };

                // User properties are set only when there is metadata; otherwise the message's
                // list is left unset.
                if (metadata != null && metadata.Count > 0)
                {
                    message.UserProperties = new List<MqttUserProperty>();
                    foreach (var entry in metadata)
                    {
                        message.UserProperties.Add(new MqttUserProperty(entry.Key, entry.Value));
                    }
                }

                var result = await client.PublishAsync(message);
                return result.ReasonCode == MqttClientPublishReasonCode.Success;

            }
            catch (Exception e)
            {
                _logger.Error("There was an error sending data to topic:" + options.Topic);
                _logger.Error(e, e.Message);
                return false;
            }
        }

        public async Task Abort()
        {
            // Disconnecting raises DisconnectedAsync, which clears connectionTask so a later call
            // reconnects.
            if (client.IsConnected)
            {
                await client.DisconnectAsync();
            }
        }

        public void Dispose() => client.Dispose();

        /// <summary>
        /// True whenever a client object exists, which only the constructors taking a server
        /// create; it says nothing about the connection state.
        /// </summary>
        public bool HasStarted() => client != null;

        /// <summary>
        /// Returns the cached task while one exists, even when already connected; options are built
        /// and credentials requested only when starting a new connection.
        /// </summary>
        private Task<MqttClientConnectResult> EnsureConnected()
        {
            if (!client.IsConnected)
            {
                if (connectionTask == null)
                {
                    var optionsBuilder = new MqttClientOptionsBuilder()
                        .WithTcpServer(server, port)
                        .WithProtocolVersion(MqttProtocolVersion.V500);

                    // Enable tls if using default secure port
                    if (port == 8883)
                    {
                        optionsBuilder = optionsBuilder.WithTlsOptions(tls => tls
                            .UseTls()
                            .WithSslProtocols(SslProtocols.Tls12)
                            .WithCertificateValidationHandler(ValidateServerCertificate));
                    }

                    if (!String.IsNullOrEmpty(clientId))
                    {
                        optionsBuilder = optionsBuilder.WithClientId(clientId);
                    }

                    if (this.credentials != null)
                    {
                        var tuple = this.credentials();
                        // Keys or secrets shorter than 10 characters only log a warning; the
                        // connect still goes ahead with them.
                        if (String.IsNullOrEmpty(tuple.key) || tuple.key.Length < 10) {
                            _logger.Warning("MqttTransport attempting to connect to broker with an invalid username: " + (tuple.key ?? "<null>"));
                        }
                        if (String.IsNullOrEmpty(tuple.secret) || tuple.secret.Length < 10) {
                            _logger.Warning("MqttTransport attempting to connect to broker with an invalid password.");
                        }

                        optionsBuilder = optionsBuilder.WithCredentials(tuple.key, tuple.secret);
                    }
                    else
                    {
                        _logger.Warning("MqttTransport attempting to connect to broker without any credentials handler attached!");
                    }

                    connectionTask = client.ConnectAsync(optionsBuilder.Build());
                }
            }

            return connectionTask;
        }

        private bool ValidateServerCertificate(MqttClientCertificateValidationEventArgs ctx)
        {
            // Accepts the server certificate only when its SHA-1 hash string equals the fixed
            // value; a missing certificate fails.
            return ctx.Certificate?.GetCertHashString() == "91CA1527AE279E04585BA0BA05A29B8C098B5B84";
        }

        private MqttQualityOfServiceLevel QosLevel(bool reliable)
        {
            // Maps reliable to QoS 1 and unreliable to QoS 0, the levels Subscribe checks in the
            // broker's reply.
            return reliable ? MqttQualityOfServiceLevel.AtLeastOnce : MqttQualityOfServiceLevel.AtMostOnce;
        }
    }
}
