/*
 * Parses the older Smartsuit packet layout into a SensorHubFrame: a 4-byte head followed by
 * 60-byte sensor records. Bytes 0–2 hold the product ID and byte 3 holds the flag bits. Every slot
 * is created first and marked as not populated, then each record goes into the slot its address
 * maps to. The frame time comes from a sensor's microsecond counter unless replaceTimeStamp
 * overrides it.
 */
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Entities.Helper;
using System;
using Logger = Entities.Abstractions.Helper.Logger;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
	public class SmartsuitProLegacyFrameDeserializer : ISensorHubFrameDeserializer
	{
		private readonly ILogger _logger;

		/// <summary>
		/// Byte 3 holds the flag bits. SYNC_BYTE_INDEX is where the first record's sync word
		/// starts.
		/// </summary>
		const int TRIGGER_BYTE_INDEX = 3;
		const int SYNC_BYTE_INDEX = 4;

		public SmartsuitProLegacyFrameDeserializer()
		{
			_logger = Logger.GetLogger<SmartsuitProLegacyFrameDeserializer>();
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
		/// The first three bytes, read as ASCII with no trimming.
		/// </summary>
		public static string GetUserProductID(byte[] data) => System.Text.Encoding.ASCII.GetString(data, 0, 3);

		public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
		{
			// total packet length is 4 + 60 * n

			const int SENSOR_DATA_OFFSET_BASE = 4;

			string userProductID = GetUserProductID(data);

			// This check runs before any field of hubFrame is written, so a body-model packet
			// leaves the frame unchanged.
			if (IsDataASuitRunningBodyModel(data))
			{
				throw new Exception($"Suit is running body model. This is not supported.");
			}

			const int SENSOR_DATA_LENGTH = 60;

			int offset = SENSOR_DATA_OFFSET_BASE;
			// Integer division ignores a trailing partial record: a 1150-byte packet gives (1150 −
			// 4) / 60 = 19.
			int sensorCount = (data.Length - offset) / SENSOR_DATA_LENGTH;

			hubFrame.UserProductID = userProductID; // On Smartsuit this can act as deviceID
			hubFrame.sensors = new SensorHubFrameMCU[SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length];

			// Update global settings, when neccesary
			hubFrame.isUnicast = PackHelper.IsBitValueSet(data[3], 7); // 1000 0000 
			hubFrame.profileToggle = PackHelper.IsBitValueSet(data[3], 5); // 0010 0000 
			hubFrame.isUsingFuseData = PackHelper.IsBitValueSet(data[3], 3); // 0000 1000 

			hubFrame.TimeStamp = EntityTypes.TimeLong.zero; // Not all Smartsuit packets have time stamp, thus reseting it here.

			hubFrame.isSmartsuit = true;

			// Create all the sensors in the array, since not all sensors will be populated by a frame
			for (int i = 0; i < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length; ++i)
			{
				hubFrame.sensors[i].frameIndex = i;
				hubFrame.sensors[i].addr = SmartsuitMCUSensorTypeHelper.SensorByteAddrList[i];
				hubFrame.sensors[i].isPopulatedByHubFrame = false;
			}

			for (int i = 0; i < sensorCount; i++)
			{
				// The sync word is read here only to get the address. DeserializeMCUData reads it
				// again from the same offset.
				uint syncData = BitConverter.ToUInt32(data, offset);
				byte addr = (byte)(syncData & 0xff);
				int index = SmartsuitMCUSensorTypeHelper.GetIndexOfAddr(addr);
				if(!(index >= 0 && index < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length))
				{
					_logger.Error($"[{nameof(SmartsuitProLegacyFrameDeserializer)}] sensor index is out of bounds 0<='{index}'<{SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length}, unknown byte addr '{addr}'");
					// A record with an unknown address is skipped whole, all 60 bytes.
					offset += SENSOR_DATA_LENGTH;
					continue;  // don't continue parsing data that we don't know the addr for
				}

				hubFrame.sensors[index].isPopulatedByHubFrame = true;

				// DeserializeMCUData advances offset by exactly 60, which keeps it on the next
				// record boundary.
				DeserializeMCUData(ref hubFrame.sensors[index], data, ref offset);
			}

			// Deserialize timestamp using first sensor data where available
			if (sensorCount > 0)
			{
				// Reads slot 0, which holds the address-0 sensor, not necessarily the first record
				// in the packet. For example, 2500000 microseconds gives 2.5 seconds.
				hubFrame.TimeStamp.SetSeconds(hubFrame.sensors[0].microseconds / 1000000.0f);
			}

			if(replaceTimeStamp >= 0) hubFrame.TimeStamp = new EntityTypes.TimeLong((double)replaceTimeStamp);
		}

		static bool IsDataASuitRunningBodyModel(byte[] data)
		{
			// Bit 4 of the flag byte (mask 0x10) marks a body-model packet.
			if(data.Length >= 4 && ((data[TRIGGER_BYTE_INDEX] & (1 << 4)) != 0))
			{
				return true;
			}

			if(data.Length >= 8)
			{
				uint syncData = System.BitConverter.ToUInt32(data, SYNC_BYTE_INDEX);
				byte addr = (byte)(syncData & 0xff);
				// All addresses in SensorByteAddrList are below 0xA0.
				if(addr >= 0xA0)  // Suit in body model 0xA0 - 0xF0           
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Reads one record in packet order: sync word, acceleration, quaternion W X Y Z, gyro,
		/// magnetometer, then the microsecond counter. offset moves by 60 in total.
		/// </summary>
		private void DeserializeMCUData(ref SensorHubFrameMCU sensor, byte[] data, ref int offset)
		{
			uint syncData = BitConverter.ToUInt32(data, offset);
			offset += 4;
			// The address in the low byte is not stored here; the caller has already used it to
			// pick the slot.
			sensor.isAnotherSensorConnected = (byte)((syncData >> 8) & 0xff);
			sensor.behavior = (byte)((syncData >> 16) & 0xff);
			sensor.command = (byte)((syncData >> 24) & 0xff);

			sensor.acceleration.X = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.acceleration.Y = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.acceleration.Z = BitConverter.ToSingle(data, offset); offset += 4;

			sensor.quaternion.W = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.quaternion.X = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.quaternion.Y = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.quaternion.Z = BitConverter.ToSingle(data, offset); offset += 4;

			sensor.gyro.X = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.gyro.Y = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.gyro.Z = BitConverter.ToSingle(data, offset); offset += 4;

			sensor.magnetometer.X = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.magnetometer.Y = BitConverter.ToSingle(data, offset); offset += 4;
			sensor.magnetometer.Z = BitConverter.ToSingle(data, offset); offset += 4;

			sensor.microseconds = BitConverter.ToUInt32(data, offset); offset += 4; // the last field in data package 'microtime'
		}

		// Currently used to customise suit name in the packet
		public static void ChangeSuitName(ref byte[] data, string suitName)
		{
			// The name's UTF-8 bytes overwrite data starting at index 0, where the product ID is
			// read. A name longer than three bytes also overwrites the flag byte at index 3 and
			// beyond, and the array is never resized.
			byte[] nameAsBytes = System.Text.Encoding.UTF8.GetBytes(suitName);

			for (int i = 0; i < nameAsBytes.Length; ++i)
			{
				data[i] = nameAsBytes[i];
			}
		}
	}
}
