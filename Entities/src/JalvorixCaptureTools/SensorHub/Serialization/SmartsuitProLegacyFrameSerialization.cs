/*
 * Packs a SensorHubFrame into the fixed-size byte stream of the legacy suit format. The stream
 * starts with a 4-byte header of three sender-id bytes and a flag byte, followed by one 60-byte
 * record per sensor. Each record holds four single bytes, thirteen floats and a microsecond
 * counter, all written with BitConverter in the platform's byte order. Record slots beyond
 * sensorCount stay zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Entities.Helper;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Serialize a struct into a buffer compatible with the stream sent by the demo app.
    /// </summary>
    public static class SmartsuitProLegacyFrameSerialization
    {
        /// <summary>
        /// A non-empty replaceProductID is used as the sender id instead of the frame's
        /// UserProductID.
        /// </summary>
        public static byte[] Convert(SensorHubFrame hubFrame, string replaceProductID = null)
        {
            const int STREAM_HEADER_OFFSET = 4;
            // 1144 bytes is the 4-byte header plus 19 records of 60 bytes. sensorCount must not
            // exceed 19, or the writes run past the array and throw.
            const int BYTE_ARRAY_SIZE = 1144;

            byte[] stream = new byte[BYTE_ARRAY_SIZE];

            // copy sender id
            var senderIdBytes = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(replaceProductID) ? hubFrame.UserProductID : replaceProductID);
            // Only the first three ASCII bytes are kept. A shorter id leaves the remaining sender
            // bytes zero, so "AB" gives 'A', 'B', 0.
            for (int i = 0; i < 3 && i < senderIdBytes.Length; i++)
                stream[i] = senderIdBytes[i];


            // add header
            // [0] bit 7 => isUnicast
            // [0] bit 5 => profileToggle
            // [0] bit 3 => isUsingFuseData
            // bit 7: 0-multicast, 1-unicast
            // bit 6: 0-normal frame, 1-partial frame (not valid)
            // bit 5: 0-prod profile, 1-test profile
            // bit 4: -- spare --
            // bit 3: 0-idle sensor data, 1-with fused data
            // bit 2: -- spare --
            // bit 1-0: counter/sequence-number
            stream[3] = 0;
            // With unicast and fused data both set, byte 3 carries bits 7 and 3 as in the bit map
            // above.
            if (hubFrame.isUnicast)
                PackHelper.SetBitValue(ref stream[3], 7);

            if (hubFrame.profileToggle)
                PackHelper.SetBitValue(ref stream[3], 5);

            if (hubFrame.isUsingFuseData)
                PackHelper.SetBitValue(ref stream[3], 3);

            // Frame time in whole microseconds, so 2.5 s becomes 2,500,000. This value stands in
            // for any sensor whose own counter is zero.
            uint time = (uint)(hubFrame.TimeStamp.GetSeconds() * 1e6f);

            // copy body frame data
            int streamOffset = STREAM_HEADER_OFFSET;

            for (int i = 0; i < hubFrame.sensorCount; i++)
            {
                // Taken by reference, so the sensor struct is read in place from the array without
                // a copy.
                ref var sensorFrame = ref hubFrame.sensors[i];

                stream[streamOffset] = sensorFrame.addr;
                stream[streamOffset + 1] = sensorFrame.isAnotherSensorConnected;
                stream[streamOffset + 2] = sensorFrame.behavior;
                stream[streamOffset + 3] = sensorFrame.command;

                // The four single bytes fill record offsets 0 to 3, and the floats start at record
                // offset 4.
                streamOffset += 4;

                {
                    // The format fixes the field order: acceleration XYZ, quaternion WXYZ, gyro
                    // XYZ, then magnetometer XYZ, each 4 bytes wide.
                    var bytes = BitConverter.GetBytes(sensorFrame.acceleration.X);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.acceleration.Y);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.acceleration.Z);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    // The quaternion is written W first, then X, Y and Z.
                    var bytes = BitConverter.GetBytes(sensorFrame.quaternion.W);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.quaternion.X);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.quaternion.Y);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.quaternion.Z);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.gyro.X);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.gyro.Y);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.gyro.Z);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.magnetometer.X);
                    bytes.CopyTo(stream, streamOffset);
                    
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.magnetometer.Y);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                {
                    var bytes = BitConverter.GetBytes(sensorFrame.magnetometer.Z);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }

                // A zero per-sensor counter is replaced by the frame time, so every record carries
                // a timestamp.
                uint microseconds = sensorFrame.microseconds == 0 ? time : sensorFrame.microseconds;

                {
                    var bytes = BitConverter.GetBytes(microseconds);
                    bytes.CopyTo(stream, streamOffset);
                    streamOffset += 4;
                }
            }

            // The array is 1144 bytes long whatever the sensor count.
            return stream;
        }
    }
}
