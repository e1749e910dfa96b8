/*
 * Parses one Smartsuit Pro packet into a SensorHubFrame. It checks the length and header id, reads
 * the hub fields at fixed offsets, then walks the 60-byte sensor records and stores each one in
 * the slot that matches its address. All slots are created first with isPopulatedByHubFrame false,
 * so slots without a record in this packet stay marked as not populated. DeserializeBytes fills a
 * new frame, while the other two entry points fill a frame the caller passes in. The early returns
 * on a short packet or bad header leave that frame's earlier contents untouched.
 */
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Entities.Helper;
using System;
using Logger = Entities.Abstractions.Helper.Logger;
using Serilog;
using System.Text;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
	public class SmartsuitProFrameDeserializer : ISensorHubFrameDeserializer
	{
		private readonly ILogger _logger;

		const int HEADER_LENGTH = 8;
		/// <summary>
		/// A record is a 4-byte sync word plus fourteen 4-byte values: three acceleration floats,
		/// four quaternion floats, three gyro floats, three magnetometer floats and a status word.
		/// </summary>
		const int SENSOR_LENGTH = 60;

		public SmartsuitProFrameDeserializer()
		{
			_logger = Logger.GetLogger<SmartsuitProFrameDeserializer>();
		}

		public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1f)
		{
			DeserializeBytesToFrame(frame, data, replaceTimeStamp);
		}

		public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
		{
			var frame = new SensorHubFrame();
			DeserializeBytesToFrame(frame, data, replaceTimeStamp);
			return frame;
		}

		/// <summary>
		/// Reads bytes 8–11 as ASCII and strips NUL characters from both ends. It throws if data is
		/// shorter than 12 bytes.
		/// </summary>
		public static string GetUserProductID(byte[] data) => Encoding.ASCII.GetString(data, 8, 4).Trim('\0');

		public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
		{
			// Packet header is bytes 0-7 - 64 bits
			// Quaternion format W X Y Z, already converted to normal quaternion format
			const int HUB_FIELDS_END = HEADER_LENGTH + 7 * 4;
			// HUB_FIELDS_END is 8 + 28 = 36, which covers the last hub field: the timestamp in
			// bytes 32–35.
			if(data.Length < HUB_FIELDS_END)
			{
				_logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] packet too short: {data.Length} bytes, expected at least {HUB_FIELDS_END}");
				return; // don't continue
			}

			uint headerId = BitConverter.ToUInt32(data, 0);
			if(headerId != 1)
			{
				_logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] unexpected header id: {headerId}");
				return; // don't continue
			}

			const int OFFSET_BASE = HEADER_LENGTH;
			int offset = OFFSET_BASE;

			hubFrame.headerId = headerId;
			hubFrame.UserProductID = GetUserProductID(data);

			// Each read advances offset by 4 before reading. Since offset starts at 8, the fields
			// come from bytes 12, 16, 20, 24, 28 and 32.
			hubFrame.EntitySubname = BitConverter.ToUInt32(data, offset += 4);
			hubFrame.WiFiApiVersion = BitConverter.ToUInt32(data, offset += 4);
			// The flag bits come from byte 16, the first byte of the WiFiApiVersion word, because
			// offset still points there.
			hubFrame.isUnicast = (data[offset] & 0x80) != 0;
			hubFrame.profileToggle = (data[offset] & 0x20) != 0;
			hubFrame.isUsingFuseData = (data[offset] & 0x08) != 0;
			bool isRunningBodyModel = (data[offset] & 0x10) != 0;
			// The exception is thrown after the product ID and flag fields have already been
			// written to hubFrame.
			if(isRunningBodyModel)
			{
				throw new Exception("Suit is running body model. This is not supported.");
			}

			hubFrame.HubStatus = BitConverter.ToUInt32(data, offset += 4);
			hubFrame.UdpMessageId = BitConverter.ToUInt32(data, offset += 4);
			hubFrame.MessageLength = BitConverter.ToUInt32(data, offset += 4);

			// The hub timestamp is in milliseconds; for example, 12345 becomes 12.345 seconds.
			hubFrame.TimeStamp.SetSecondsDouble(BitConverter.ToUInt32(data, offset += 4) * 0.001);

			hubFrame.isSmartsuit = true;
			hubFrame.isSmartgloveRight = false;

			// Integer division drops a partial record: a MessageLength of 1150 gives 19 records.
			int messageCount = (int)hubFrame.MessageLength / SENSOR_LENGTH;

			const int CHANNEL_OFFSET = 4;
			const int SENSOR_RECORD_LENGTH = 4;
			const int SENSOR_RECORD_OFFSET = SENSOR_RECORD_LENGTH;
			// The first record's position comes from bytes 4–7. offset is set four bytes before
			// that position because each iteration adds 4 before reading the sync word. For
			// example, a value of 36 gives offset 32 and a first record at byte 36.
			uint messageLength = BitConverter.ToUInt32(data, CHANNEL_OFFSET);
			// subtract the sensor record length from the message length
			offset = (int)messageLength - SENSOR_RECORD_OFFSET;  // The rest of the data is on the '- 4' associated to each sensor.

			// Create all the sensors in the array, since not all sensors will be populated by a frame
			hubFrame.sensors = new SensorHubFrameMCU[SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length];
			for(int i = 0; i < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length; ++i)
			{
				hubFrame.sensors[i].frameIndex = i;
				hubFrame.sensors[i].addr = SmartsuitMCUSensorTypeHelper.SensorByteAddrList[i];
				hubFrame.sensors[i].isPopulatedByHubFrame = false;
			}

			for (int i = 0; i < messageCount; ++i)
			{
				long sensorStart = (long)offset + SENSOR_RECORD_LENGTH;
				// The loop stops at the first record that would run past the end of the packet.
				// Records already parsed are kept, and later records are not read.
				if(sensorStart < 0 || sensorStart + SENSOR_LENGTH > data.Length)
				{
					_logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] sensor data at offset '{sensorStart}' exceeds packet length {data.Length}");
					break; // don't read past the end of the packet
				}

				uint syncData = BitConverter.ToUInt32(data, offset += SENSOR_RECORD_LENGTH);
				// The low byte of the sync word is the sensor address. The other three bytes
				// become the connection status, behavior and command below.
				byte addr = (byte)(syncData & 0xff);
				int index = SmartsuitMCUSensorTypeHelper.GetIndexOfAddr(addr);
				if(!(index >= 0 && index < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length))
				{
					_logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] sensor index is out of bounds 0<='{index}'<{SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length}, unknown byte addr '{addr}'");
					// Skips the remaining 56 bytes of the record, so the next iteration's +4 lands
					// on the next sync word.
					offset += SENSOR_LENGTH - SENSOR_RECORD_LENGTH;
					continue; // don't continue parsing data that we don't know the addr for
				}

				hubFrame.sensors[index].isPopulatedByHubFrame = true;

				hubFrame.sensors[index].isAnotherSensorConnected = (byte)((syncData >> 8) & 0xff);   // connection status from the hub
				hubFrame.sensors[index].behavior                 = (byte)((syncData >> 16) & 0xff);   // behavior
				hubFrame.sensors[index].command                  = (byte)((syncData >> 24) & 0xff);   // command

				// C# evaluates arguments left to right, so the three reads take consecutive 4-byte
				// values after the sync word.
				hubFrame.sensors[index].acceleration            = new System.Numerics.Vector3(
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET));

				hubFrame.sensors[index].quaternion              = CreateQuaternionFromSensorHubValues(
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET)
																    );

				hubFrame.sensors[index].gyro                    = new System.Numerics.Vector3(
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET));

				hubFrame.sensors[index].magnetometer            = new System.Numerics.Vector3(
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET),
																	BitConverter.ToSingle(data, offset += CHANNEL_OFFSET));

				// offset now points at the record's last 4 bytes. The next iteration's +4 moves it
				// to the next record, 60 bytes after this one started.
				hubFrame.sensors[index].Status                  = BitConverter.ToUInt32(data, offset += CHANNEL_OFFSET);
			}

			// A non-negative replaceTimeStamp overrides the time read from the packet.
			if(replaceTimeStamp >= 0) hubFrame.TimeStamp.SetSeconds(replaceTimeStamp);
		}

		System.Numerics.Quaternion CreateQuaternionFromSensorHubValues(float w, float x, float y, float z)
		{
			// The packet sends the quaternion as W, X, Y, Z, but System.Numerics.Quaternion takes
			// X, Y, Z, W, so W moves to the end.
			return new System.Numerics.Quaternion(x, y, z, w);
		}
	}
}
