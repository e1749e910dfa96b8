using System;
using Entities.Persistence.Serializer;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Pipeline;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Deserialize the byte[] from MQTT into a SensorHubFrame structure
    /// </summary>
    public class EmulatedSensorHubDataSerializer : IDataSerializer, ISensorHubFrameDeserializer, ILiveInputFrameDeserializer<EntityTypes.LiveInputFrames.SensorHubFrame>
    {
        /// <summary>
        /// Deserializer for smartsuit that is compatible with Unity managed memory (no memcpy)
        /// </summary>
        private SmartsuitProLegacyFrameDeserializer smartsuitProLegacyFrameDeserializer = new SmartsuitProLegacyFrameDeserializer();
        /// <summary>
        /// One instance of each deserializer is kept and reused for every frame.
        /// </summary>
        private SmartsuitProFrameDeserializer smartsuitProFrameDeserializer = new SmartsuitProFrameDeserializer();
        private SmartgloveFrameDeserializer smartgloveFrameDeserializer = new SmartgloveFrameDeserializer();

        /// <summary>
        /// Deserialize a data buffer into the object
        /// </summary>
        public T Deserialize<T>(byte[] data) where T : class
        {
            // Only SensorHubFrame is accepted; any other type throws instead of returning null.
            if (typeof(T).Equals(typeof(EntityTypes.LiveInputFrames.SensorHubFrame))==false)
                throw new Exception(String.Format("SensorHubDataSerializer can only deserialize SensorHubFrames but requested:{0}",typeof(T)));

            return DeserializeBytes(data) as T;
        }

        /// <summary>
        /// Deserialize a stream into the object
        /// </summary>
        public object Deserialize(Type type, byte[] data)
        {
            throw new NotSupportedException("Deserialization only supports SensorHubFrame");
        }

        public byte[] Serialize<T>(T obj) where T : class
        {
            throw new NotSupportedException("Serialization not supported");
        }

        public byte[] Serialize(Type type, object obj)
        {
            throw new NotSupportedException("Serialization not supported");
        }



        public EntityTypes.LiveInputFrames.SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            // The data might be in Legacy format or V2 format. 
            // Each of them have a different way of identifying:
            // Legacy: first byte is the smartsuit ID and always bigger than 30
            // V2: bytes 13-16 store 05 00 00 00 (smartsuit_pro is deprecated) 

            ISensorHubFrameDeserializer deserializer;

            // The checks run in this order: legacy first by its first byte, then the version word,
            // and anything else is treated as a glove frame.
            if (IsSmartsuitProLegacyFrame(data))
            {
                deserializer = smartsuitProLegacyFrameDeserializer;
            }
            else if (IsSmartsuitProFrame(data))
            {
                deserializer = smartsuitProFrameDeserializer;
            }
            else// IsSmartglove(data) -> default to smartglove 
            {
                deserializer = smartgloveFrameDeserializer;
            }

            return deserializer.DeserializeBytes(data, replaceTimeStamp);
        }

        /// <summary>
        /// Same format detection as DeserializeBytes, but fills an existing frame instead of
        /// creating one.
        /// </summary>
        public void DeserializeBytesToBuffer(EntityTypes.LiveInputFrames.SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            // The data might be in Legacy format or V2 format. 
            // Each of them have a different way of identifying:
            // Legacy: first byte is the smartsuit ID and always bigger than 30
            // V2: bytes 13-16 store 05 00 00 00 (smartsuit_pro is deprecated) 

            ISensorHubFrameDeserializer deserializer;

            if (IsSmartsuitProLegacyFrame(data))
            {
                deserializer = smartsuitProLegacyFrameDeserializer;
            }
            else if (IsSmartsuitProFrame(data))
            {
                deserializer = smartsuitProFrameDeserializer;
            }
            else// IsSmartglove(data) -> default to smartglove 
            {
                deserializer = smartgloveFrameDeserializer;
            }

             deserializer.DeserializeBytesToBuffer(frame, data, replaceTimeStamp);
        }

        public static bool IsSmartsuitProLegacyFrame(byte[] data)
        {
            // A first byte of 30 or more marks a legacy suit frame; lower values are left to the
            // later checks.
            return data[0] >= 30; // smartglove product code is below 30
        }


        /// <summary>
        /// Reads the 4-byte word at offset 12 in host byte order; the buffer must have at least 16
        /// bytes.
        /// </summary>
        public static bool IsSmartsuitProFrame(byte[] data)
        {
            var version = BitConverter.ToUInt32(data, 12);
            return version == 5;
        }
    }
}
