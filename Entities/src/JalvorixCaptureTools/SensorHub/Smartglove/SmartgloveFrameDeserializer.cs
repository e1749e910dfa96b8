/*
 * Parses a smartglove packet into a SensorHubFrame. It first checks the minimum length and the
 * header id, then reads a fixed header of uint fields. After that it reads a run of 60-byte sensor
 * records: they start at the offset held in the uint at byte 4, and their count is MessageLength /
 * 60. DeserializeBytes allocates a new frame and DeserializeBytesToBuffer fills one the caller
 * passes in; both go through DeserializeBytesToFrame. A rejected packet is logged and skipped. If
 * it fails the sensor bounds check, the header fields have already been written.
 */
using System;
using System.Text;
using Entities.Abstractions.Helper;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes.LiveInputFrames;
using Serilog;

using BitConverter = System.BitConverter;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
	public class SmartgloveFrameDeserializer : ISensorHubFrameDeserializer, ILiveInputFrameDeserializer<SensorHubFrame>
	{
		readonly ILogger _logger;

		public SmartgloveFrameDeserializer()
		{
			this._logger = Logger.GetLogger<SmartgloveFrameDeserializer>();
		}

		public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
		{
			this.DeserializeBytesToFrame(frame, data, replaceTimeStamp);
		}

		public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
		{
			SensorHubFrame hubFrame = new SensorHubFrame();
			this.DeserializeBytesToFrame(hubFrame, data, replaceTimeStamp);
			return hubFrame;
		}

		/// <summary>
		/// Reads four ASCII bytes at offset 8 and trims NUL padding from both ends.
		/// </summary>
		public static string GetUserProductID(byte[] data)
		{
			return Encoding.ASCII.GetString(data, 8, 4).Trim('\0');
		}

		/// <summary>
		/// Offset 20 is the HubStatus word. Bit 0 set means left and clear means right, which
		/// matches the check in SmartgloveFrameToWorldUpdater.CreateLiveInputRoot.
		/// </summary>
		public static bool IsRight(byte[] data)
		{
			uint possibleSideBitSet = BitConverter.ToUInt32(data, 20);
			return !((possibleSideBitSet & 1) == 1);
		}

		public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
		{
			// 36 bytes covers the header through the millisecond timestamp at bytes 32..35.
			if (data.Length < 36)
			{
				this._logger.Error($"[SmartgloveFrameDeserializer] packet too short: {data.Length} bytes");
				return;
			}

			uint headerId = BitConverter.ToUInt32(data, 0);
			if (headerId != 1)
			{
				this._logger.Error($"[SmartgloveFrameDeserializer] unexpected header id: {headerId}");
				return;
			}

			string productId = GetUserProductID(data);
			// Each read pre-increments by 4, so the first field read is at offset 12. Fields then
			// land at 16, 20, 24, 28 and 32.
			int position = 8;

			hubFrame.headerId = headerId;
			hubFrame.UserProductID = productId;
			hubFrame.EntitySubname = BitConverter.ToUInt32(data, position += 4);
			hubFrame.WiFiApiVersion = BitConverter.ToUInt32(data, position += 4);
			hubFrame.HubStatus = BitConverter.ToUInt32(data, position += 4);
			hubFrame.UdpMessageId = BitConverter.ToUInt32(data, position += 4);
			hubFrame.MessageLength = BitConverter.ToUInt32(data, position += 4);
			// The packet time is in milliseconds: 1500 becomes 1.5 seconds.
			hubFrame.TimeStamp.SetSecondsDouble(0.001 * BitConverter.ToUInt32(data, position += 4));
			hubFrame.isSmartsuit = false;
			hubFrame.isSmartgloveRight = IsRight(data);

			// For example, a MessageLength of 300 gives 5 sensors. Any remainder bytes are
			// ignored.
			int expectedSensorCount = (int)hubFrame.MessageLength / 60;

			uint elementLength = BitConverter.ToUInt32(data, 4);
			// A MessageLength above int.MaxValue casts to a negative count. The long arithmetic
			// keeps the bound from overflowing: with elementLength 36 and 5 sensors, 336 bytes are
			// needed.
			if (expectedSensorCount < 0 || (long)elementLength + 60L * expectedSensorCount > data.Length)
			{
				this._logger.Error($"[SmartgloveFrameDeserializer] sensor data exceeds packet length: {data.Length} bytes");
				return;
			}
			// The offset is set back by 4 because every read pre-increments, so the first sensor
			// word is read at exactly elementLength.
			position = (int)elementLength - 4;

			hubFrame.sensors = new SensorHubFrameMCU[expectedSensorCount];
			for (int i = 0; i < expectedSensorCount; i++)
			{
				// A record is 15 four-byte values: a packed word, 3 acceleration floats, 4
				// quaternion floats, 3 gyro floats, 3 position floats and a status uint. That
				// makes 60 bytes.
				uint s = BitConverter.ToUInt32(data, position += 4);

				hubFrame.sensors[i].isPopulatedByHubFrame = true;
				// The low byte of the packed word is the address; bytes 1 to 3 follow in order.
				hubFrame.sensors[i].addr = (byte)((s >> 0) & 0xFF);
				hubFrame.sensors[i].isAnotherSensorConnected = (byte)((s >> 8) & 0xFF);
				hubFrame.sensors[i].behavior = (byte)((s >> 16) & 0xFF);
				hubFrame.sensors[i].command = (byte)((s >> 24) & 0xFF);
				hubFrame.sensors[i].acceleration = new Vector3(BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4));
				hubFrame.sensors[i].quaternion = CreateQuaternionFromSensorHubValues(BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4));
				hubFrame.sensors[i].gyro = new Vector3(BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4));
				hubFrame.sensors[i].position = new Vector3(BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4), BitConverter.ToSingle(data, position += 4));
				hubFrame.sensors[i].Status = BitConverter.ToUInt32(data, position += 4);
			}

			// The override is applied last, so it replaces the packet's own timestamp.
			if (replaceTimeStamp >= 0) hubFrame.TimeStamp.SetSeconds(replaceTimeStamp);
		}

		/// <summary>
		/// The packet sends w first, while the System.Numerics constructor takes x, y, z, w.
		/// </summary>
		private static Quaternion CreateQuaternionFromSensorHubValues(float w, float x, float y, float z)
		{
			return new Quaternion(x, y, z, w);
		}
	}
}
