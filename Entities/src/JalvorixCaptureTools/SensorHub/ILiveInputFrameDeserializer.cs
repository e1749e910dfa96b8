namespace Entities.JalvorixCaptureTools.SensorHub
{
    /// <summary>
    /// Turns the bytes of one device packet into a live input frame, either as a new frame or into
    /// a frame the caller reuses. A replaceTimeStamp of zero or more overrides the packet's time.
    /// </summary>
    public interface ILiveInputFrameDeserializer<T>
    {
        T DeserializeBytes(byte[] data, float replaceTimeStamp = -1);

        void DeserializeBytesToBuffer(T frame, byte[] data, float replaceTimeStamp = -1);
    }
}
