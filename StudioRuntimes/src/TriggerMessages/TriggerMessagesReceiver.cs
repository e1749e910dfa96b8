/*
 * Receives trigger messages for one process over UDP by giving the base receiver a serializer
 * built from the process ID and a UDP transport, and StartBroadcastListening turns on broadcast
 * listening on that transport before starting to listen on the port.
 */
using System.Threading.Tasks;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesReceiver : ProcessDataReceiver<CommandAPIRecordingInput>
    {
        public UdpTransport udpTransport => (UdpTransport)Transport;

        public TriggerMessagesReceiver(int processID) : base(
            serializer: new TriggerMessagesSerializer(processID),
            transport: new UdpTransport())
        {
        }

        public Task<bool> StartBroadcastListening(int port)
        {
            udpTransport.SetBroadcastListenerState(true);
            return base.StartListening(port);
        }
    }
}
