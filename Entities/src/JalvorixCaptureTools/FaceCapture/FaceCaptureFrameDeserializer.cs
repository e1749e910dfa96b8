/*
 * Decodes MessagePack bytes into a FaceFrame, either as a new instance or copied into one the
 * caller supplies, and can override the decoded timestamp.
 */
using Entities.JalvorixCaptureTools.SensorHub;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    public class FaceCaptureFrameDeserializer : ILiveInputFrameDeserializer<EntityTypes.LiveInputFrames.FaceFrame>
    {
        /// <summary>
        /// The default negative replaceTimeStamp keeps the decoded timestamp. Zero or more replaces
        /// it, so 1.5 becomes TimeLong(1.5).
        /// </summary>
        public EntityTypes.LiveInputFrames.FaceFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            var result = new Persistence.Serializer.MessagePackDataSerializer().Deserialize<EntityTypes.LiveInputFrames.FaceFrame>(data);

            // override the default timestamp
            if (replaceTimeStamp >= 0)
                result.TimeStamp = new EntityTypes.TimeLong(replaceTimeStamp);

            return result;
        }

        /// <summary>
        /// Deserialize the bytes directly into a buffer
        /// </summary>
        /// <param name="data"></param>
        /// <param name="replaceTimeStamp"></param>
        public void DeserializeBytesToBuffer(EntityTypes.LiveInputFrames.FaceFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            var result = new Persistence.Serializer.MessagePackDataSerializer().Deserialize<EntityTypes.LiveInputFrames.FaceFrame>(data);
            // The contents are copied into the caller's frame so that instance can be reused. The
            // timestamp override must come after this copy, or the copy would overwrite it.
            frame.CopyFrom(result);
            // override the default timestamp
            if (replaceTimeStamp >= 0)
                frame.TimeStamp = new EntityTypes.TimeLong(replaceTimeStamp);
        }
    }
}
