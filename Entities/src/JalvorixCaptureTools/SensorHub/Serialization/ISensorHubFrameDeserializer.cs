using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Decodes one sensor hub packet (suit or glove) into a SensorHubFrame.
    /// </summary>
    public interface ISensorHubFrameDeserializer
    {
        SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1);

        void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1);
    }
}
