/*
 * Decodes the raw byte payloads of hub command responses into fixed-layout structs by walking each
 * buffer with a running offset. Each method starts at offset 0 and reads the 4-byte header first.
 * It then reads every field in declared order through the GetNext helpers, which read at the
 * offset and advance it by the value's size. Multi-byte values go through BitConverter, so they
 * are read in the platform's byte order. A buffer shorter than the layout makes BitConverter or an
 * array index throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Manually serialize a binary buffer received as SENSORWEARAPP_HUB_INFO response
    /// </summary>
    public static class CommandResponseDeserializer
    {

        /// <summary>
        /// Fixed 104-byte layout: header 4, unique id 16, five version words 20, serial 12, five
        /// floats 20, six words 24 and reserved 8.
        /// </summary>
        public static HubInfo DeserializeBytesHubInfo(byte[] data)
        {
            int offset = 0;

            HubInfo sw = default(HubInfo);
            sw.header = GetNextUInt32(data, ref offset);

            uint[] id_unique = new uint[4];
            for (int i = 0; i < id_unique.Length; i++)
                id_unique[i] = GetNextUInt32(data, ref offset); // unique\_id 4

            sw.id_unique = id_unique;
            sw.fw_version = GetNextUInt32(data, ref offset);// fw\_version
            sw.bt_version = GetNextUInt32(data, ref offset);// bt\_version
            sw.usb_api_version = GetNextUInt32(data, ref offset);// usb\_api\_version
            sw.wifi_api_version = GetNextUInt32(data, ref offset);// wifi\_api\_version
            sw.bt_api_version = GetNextUInt32(data, ref offset);// bt\_api\_version
            
            // The serial number is copied raw from offset 40 (4 + 16 + 20) without a helper, so
            // the offset has to be advanced by hand afterwards.
            byte[] serial_number = new byte[12];
            for (int i = 0; i < serial_number.Length; i++)
            {
                serial_number[i] = data[i + offset];

            }
            // Without this step the latitude float would be read from the serial bytes.
            offset += serial_number.Length;

            sw.serial_number = serial_number;// serial\_number 3
            sw.latitude = GetNextFloat(data, ref offset);// latitude
            sw.longitude = GetNextFloat(data, ref offset);// longitude
            sw.earth_mag_field_x = GetNextFloat(data, ref offset);// earth\_mag\_field\_x
            sw.earth_mag_field_z = GetNextFloat(data, ref offset);// earth\_mag\_field\_z
            sw.gravity = GetNextFloat(data, ref offset);// gravity
            sw.prod_assy = GetNextUInt32(data, ref offset);// prod\_assy
            sw.prod_board_id = GetNextUInt32(data, ref offset);// prod\_board\_id
            sw.prod_date = GetNextUInt32(data, ref offset);// prod\_date
            sw.prod_epoch = GetNextUInt32(data, ref offset);// prod\_epoch
            sw.build_epoch = GetNextUInt32(data, ref offset);// build\_epoch
            sw.features = GetNextUInt32(data, ref offset);// features


            // The ushort cast does not change the length. These two reserved words end the layout
            // at offset 104.
            uint[] reserved = new uint[(ushort)2];
            for (int i = 0; i < reserved.Length; i++)
                reserved[i] = GetNextUInt32(data, ref offset);

            sw.reserved = reserved;

            return sw;
        }

        /// <summary>
        /// Ten 32-bit words (40 bytes) come first, followed by two raw 32-byte blocks at offsets 40
        /// and 72, for 104 bytes in total. Both blocks are kept as they are, without trimming at a
        /// terminator.
        /// </summary>
        public static NetworkConfiguration DeserializeBytesNetworkConfiguration(byte[] data)
        {
            int offset = 0;

            NetworkConfiguration nc = default(NetworkConfiguration);
            nc._HEADING = GetNextUInt32(data, ref offset);
            nc._HUB_UNITY_ADDR = GetNextUInt32(data, ref offset);
            nc._DHCP_MODE = GetNextUInt32(data, ref offset);
            nc._CHANNEL_NO = GetNextUInt32(data, ref offset);
            nc._SECURITY_TYPE = GetNextUInt32(data, ref offset);
            nc._SERVER_IP = GetNextUInt32(data, ref offset);
            nc._SERVER_PORT = GetNextUInt32(data, ref offset);
            nc._DEVICE_IP = GetNextUInt32(data, ref offset);
            nc._GATEWAY = GetNextUInt32(data, ref offset);
            nc._RSI_BAND = GetNextUInt32(data, ref offset);

            byte[] SSID = new byte[32];
            for (int i = 0; i < SSID.Length; i++)
            {
                SSID[i] = data[i + offset];
            }

            offset += SSID.Length;
            nc._SSID = SSID;

            byte[] PSK = new byte[32];
            for (int i = 0; i < PSK.Length; i++)
            {
                PSK[i] = data[i + offset];
            }

            offset += PSK.Length;
            nc._PSK = PSK;
            

            return nc;
        }

        /// <summary>
        /// Needs at least 108 bytes: the 4-byte header, then 104 message bytes copied unchanged
        /// from offset 4 so they can be decoded later.
        /// </summary>
        public static SmartgloveRelayResponse DeserializeBytesSmartgloveRelayResponse(byte[] data)
        {
            int offset = 0;

            SmartgloveRelayResponse sw = default(SmartgloveRelayResponse);
            sw.header = GetNextUInt32(data, ref offset);
            
            byte[] smartglove_msg = new byte[104];
            for (int i = 0; i < smartglove_msg.Length; i++)
                smartglove_msg[i] = data[i + offset];

            sw.smartglove_msg = smartglove_msg;

            return sw;
        }


        /// <summary>
        /// Header word, channel word and 24 reserved words, which is 4 + 4 + 96 = 104 bytes.
        /// </summary>
        public static EMFChannel DeserializeBytesEMFChannel(byte[] data)
        {
            int offset = 0;

            EMFChannel sw = default(EMFChannel);
            sw.header = GetNextUInt32(data, ref offset);

            sw.channel = GetNextUInt32(data, ref offset);

            uint[] reserved = new uint[24];
            for (int i = 0; i < reserved.Length; i++)
                reserved[i] = GetNextUInt32(data, ref offset);

            sw.reserved = reserved;

            return sw;
        }

        /// <summary>
        /// Reads at most 100 name bytes starting at offset 4. Copying stops at the first zero byte,
        /// and every slot after it stays zero, so HubName.GetNameAsString finds the end at that
        /// same zero.
        /// </summary>
        public static HubName DeserializeBytesHubName(byte[] data)
        {
            int offset = 0;

            HubName hn = default(HubName);
            hn.header = GetNextUInt32(data, ref offset);
            
            byte[] name = new byte[100];
            for (int i = 0; i < name.Length; i++)
            {
                if (data[i + offset] == 0)
                    break;// stop reading at terminator character (assume names are coded as strings)
                name[i] = data[i + offset];
            }

            hn.name = name;

            return hn;
        }

        /// <summary>
        /// Five bytes: the header and a single flag byte at offset 4, kept as the raw byte rather
        /// than converted to a bool.
        /// </summary>
        public static ReadActionMode DeserializeBytesReadActionMode(byte[] data)
        {
            int offset = 0;

            return new ReadActionMode
            {
                header = GetNextUInt32(data, ref offset),
                isActionModeEnabled = data[offset]
            };
        }

        /// <summary>
        /// After the 4-byte header, the rest is read as consecutive 60-byte records until the
        /// offset reaches the end. Each record is four bytes, seven words, four id words, two words
        /// and one reserved word. A 124-byte buffer yields two entries, and a 4-byte buffer yields
        /// an empty array.
        /// </summary>
        public static WifiSensorsInfo DeserializeBytesSensorsInfo(byte[] data)
        {
            int offset = 0;

            var header = GetNextUInt32(data, ref offset);
            var list = new System.Collections.Generic.List<WifiSensorInfo>();
            int i = 0;
            // The length is checked only at the start of a record. If the remaining length is not
            // a multiple of 60, a read inside the last record throws.
            while (offset < data.Length)
            {
                WifiSensorInfo sw = default(WifiSensorInfo);
                sw.addr = GetNextUInt8(data, ref offset);
                sw.isAnotherSensorConnected = GetNextUInt8(data, ref offset);
                sw.behaviour = GetNextUInt8(data, ref offset);
                sw.command = GetNextUInt8(data, ref offset);
                sw.signature = GetNextUInt32(data, ref offset);
                sw.version = GetNextUInt32(data, ref offset);
                sw.boot_status = GetNextUInt32(data, ref offset);
                sw.boot_version = GetNextUInt32(data, ref offset);
                sw.is_Calibrated = GetNextUInt32(data, ref offset);
                sw.epoch = GetNextUInt32(data, ref offset);
                sw.calibrationID = GetNextUInt32(data, ref offset);
                
                uint[] id_unique = new uint[4];
                for (int ui = 0; ui < id_unique.Length; ui++)
                    id_unique[ui] = GetNextUInt32(data, ref offset);

                sw.id_unique = id_unique;
                sw.sensor_setup_status = GetNextUInt32(data, ref offset);
                sw.build_number = GetNextUInt32(data, ref offset);

                uint[] reserved = new uint[1];
                for (int ri = 0; ri < reserved.Length; ri++)
                    reserved[ri] = GetNextUInt32(data, ref offset);

                sw.reserved = reserved;

                list.Add(sw);
                i++;
            }
            var result = new WifiSensorsInfo
            {
                header = header,
                sensor_info = list.ToArray()
            };

            return result;
        }

        /// <summary>
        /// Reads one byte and advances the offset by one.
        /// </summary>
        private static byte GetNextUInt8(byte[] data, ref int offset)
        {
            var result = data[offset];
            offset += sizeof(byte);
            return result;
        }

        /// <summary>
        /// Reads four bytes at the current offset. At offset 4 it consumes bytes 4 to 7 and leaves
        /// the offset at 8.
        /// </summary>
        private static uint GetNextUInt32(byte[] data, ref int offset)
        {
            uint result = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            return result;
        }

        private static float GetNextFloat(byte[] data, ref int offset)
        {
            float result = BitConverter.ToSingle(data, offset);
            // sizeof(uint) is 4, the same width as a float, so the offset advances by exactly the
            // number of bytes read.
            offset += sizeof(uint);
            return result;
        }
    }
}
