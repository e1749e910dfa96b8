/*
 * Receives World objects through the inherited ProcessDataReceiver pipeline, deserializing each
 * packet with whichever serializer the caller supplies.
 */
using Entities.Connection.DataTransport;
using Entities.Persistence;
using Entities.Persistence.Serializer;

namespace Entities.Connection.Receivers
{
    public class EntityWorldReceiver : ProcessDataReceiver<World>
    {
        public EntityWorldReceiver(IDataSerializer serializer, IDataTransport transport) : base(serializer, transport)
        {

        }
    }
}
