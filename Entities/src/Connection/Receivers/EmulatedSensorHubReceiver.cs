/*
 * Receives SensorHubFrame objects by pairing the given transport with a fixed
 * EmulatedSensorHubDataSerializer; each packet arrives deserialized through the inherited
 * onDataProcessed event.
 */
using Entities.Connection.DataTransport;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;

namespace Entities.Connection.Receivers
{
    public class EmulatedSensorHubReceiver : ProcessDataReceiver<SensorHubFrame>
    {
        public EmulatedSensorHubReceiver(IDataTransport transport) : base(new EmulatedSensorHubDataSerializer(), transport) 
        {

        }
    }
}
