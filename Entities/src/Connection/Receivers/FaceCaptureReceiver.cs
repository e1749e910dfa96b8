/*
 * Turns received JSON packets into FaceFrame objects, optionally adjusted per sending device.
 * OnFaceDeviceAppConnected subscribes to a device's pairing events. On pairing, a device-app
 * handler chosen from the device's ApplicationType is stored in _devices under the device's
 * endpoint address string. Each packet is unwrapped from a RemoteApiMessage and its payload read
 * as a FaceFrameDTO. When a handler is stored for the sender's address, that handler converts and
 * post-processes the frame before onDataProcessed fires. OnFaceDeviceAppDisconnected, called with
 * the same device, detaches those event handlers.
 */
using Entities.Abstractions.Remote;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Connection;
using Entities.Connection.DataTransport;
using Entities.Persistence.Serializer;
using EntityTypes.LiveInputFrames;
using EntityTypes.RemoteAPI;
using System;
using System.Collections.Concurrent;

namespace Entities.Connection.Receivers
{
	public class FaceCaptureReceiver : DataReceiver, IDataTransportProcessor<FaceFrame>
	{
		protected IDataSerializer serializer { get; private set; }
		public event EventHandler<DataTransportResult<FaceFrame>> onDataProcessed;

		/// <summary>
		/// Concurrent dictionary so pairing events and packet handling can read and write it
		/// without extra locking. Keys come from device.endpointAddress.ToString() on pairing but
		/// from data.endPoint.Address.ToString() on receive, so both must format an address the
		/// same way for a match.
		/// </summary>
		private readonly ConcurrentDictionary<string, IFaceDeviceApp> _devices = new ConcurrentDictionary<string, IFaceDeviceApp>();


		public FaceCaptureReceiver(IDataTransport transport) : base(transport)
		{
			serializer = new NewtonsoftJsonSerializer();
		}

		public void OnFaceDeviceAppConnected(DeviceConnectionUpdateArgs args)
		{
			args.Device.onDevicePaired += Device_onDevicePaired;
			args.Device.onDeviceUnpaired += Device_onDeviceUnpaired;
		}

		public void OnFaceDeviceAppDisconnected(DeviceConnectionUpdateArgs args)
		{
			args.Device.onDevicePaired -= Device_onDevicePaired;
			args.Device.onDeviceUnpaired -= Device_onDeviceUnpaired;
		}

		private void Device_onDevicePaired(object sender, PairEventArgs args)
		{
			IJalvorixGenericDevice device = sender as IJalvorixGenericDevice;
			if (device == null) return;

			var endPointIdentifier = device.endpointAddress.ToString();

			// TryAdd keeps the first handler for an address; pairing the same address again leaves
			// the existing handler and its filter state in place.
			_devices.TryAdd(endPointIdentifier, CreateDeviceFromApplicationType(device.ApplicationType));
		}

		private void Device_onDeviceUnpaired(object sender, PairEventArgs args)
		{
			IJalvorixGenericDevice device = sender as IJalvorixGenericDevice;
			if (device == null) return;

			var endPointIdentifier = device.endpointAddress.ToString();

			IFaceDeviceApp faceDeviceApp;
			// Removing an address that was never added is a no-op.
			_devices.TryRemove(endPointIdentifier, out faceDeviceApp);
		}

		protected override void OnDataReceived(DataTransportResult data)
		{
			base.OnDataReceived(data);
			// With no onDataProcessed subscribers the packet is not deserialized at all.
			if (onDataProcessed == null) return;

			// Two-stage read: the outer message's payload is deserialized again, this time as a
			// FaceFrameDTO.
			RemoteApiMessage facecaptureApiMessage = serializer.Deserialize<RemoteApiMessage>(data.data);
			FaceFrameDTO faceFrameDTO = serializer.Deserialize<FaceFrameDTO>(facecaptureApiMessage.payload);

			// If there is a registered face device app, redirect the faceframe to the devices implementation
			FaceFrame faceFrame;
			var endPointIdentifier = data.endPoint.Address.ToString();
			IFaceDeviceApp faceDeviceApp;
			if (_devices.TryGetValue(endPointIdentifier, out faceDeviceApp))
			{
				faceFrame = faceDeviceApp.GetFaceFrame(faceFrameDTO);
				faceDeviceApp.Process(faceFrame);
			}
			// Otherwise delegate the FaceFrame without any external processing
			else
			{
				faceFrame = FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.Apple);
			}

			onDataProcessed?.Invoke(this, new DataTransportResult<FaceFrame>(faceFrame, data.endPoint));
		}

		private IFaceDeviceApp CreateDeviceFromApplicationType(string applicationType)
		{
			// Unknown or null application types fall back to the AppleRkkFaceDeviceApp handler,
			// which only converts and does no post-processing.
			return applicationType switch
			{
				AppleRkkFaceDeviceApp.IDENTIFIER => new AppleRkkFaceDeviceApp(),
				AndroidRkkFaceDeviceApp.IDENTIFIER => new AndroidRkkFaceDeviceApp(),
				_ => new AppleRkkFaceDeviceApp(),
			};
		}

		/// <summary>
		/// Per-device strategy: GetFaceFrame converts the DTO with the matching source device, then
		/// Process may change the frame in place before it is published.
		/// </summary>
		private interface IFaceDeviceApp
		{
			void Process(FaceFrame faceFrame);
			FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO);
		}

		private class AppleRkkFaceDeviceApp : IFaceDeviceApp
		{
			public const string IDENTIFIER = "RKK_APPLE_FACE_APP";

			public FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO)
			{
				return FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.Apple);
			}

			public void Process(FaceFrame faceFrame)
			{
				// No post processing needed
			}
		}

		private class AndroidRkkFaceDeviceApp : IFaceDeviceApp
		{
			public const string IDENTIFIER = "RKK_ANDROID_FACE_APP";

			public FaceFrame GetFaceFrame(FaceFrameDTO faceFrameDTO)
			{
				return FaceFrameDTO.CreateFaceFrame(faceFrameDTO, FaceCaptureSourceDevice.Android);
			}

			private const float ONE_EURO_FILTER_DEFAULT_MINCUTOFF = 0.01f;
			private const float ONE_EURO_FILTER_DEFAULT_BETA = 0.2f;
			private const int UNSUPPORTED_SHAPE_INDEX = 51;

			/// <summary>
			/// One filter per blendshape, kept across frames so each smooths against its own
			/// history; it starts empty so the first frame builds them.
			/// </summary>
			private OneEuroFilter[] _filters = Array.Empty<OneEuroFilter>();
			public void Process(FaceFrame faceFrame)
			{
				// Maintain the filters
				if (_filters.Length != faceFrame.shapeValues.Length)
				{
					_filters = new OneEuroFilter[faceFrame.shapeValues.Length];
					for (int i = 0; i < _filters.Length; ++i)
					{
						_filters[i] = new OneEuroFilter(ONE_EURO_FILTER_DEFAULT_MINCUTOFF, ONE_EURO_FILTER_DEFAULT_BETA);
					}
				}

				// Update and filter blendshapes
				for (int i = 0; i < _filters.Length; ++i)
				{
					// The shape at UNSUPPORTED_SHAPE_INDEX is forced to 0 and its filter is never
					// stepped.
					if (i == UNSUPPORTED_SHAPE_INDEX)
					{
						faceFrame.shapeValues[i] = 0;
						continue;
					}
					// Each filter gets the frame time in seconds and the raw value and returns the
					// smoothed value, which overwrites the value in the same array.
					faceFrame.shapeValues[i] = _filters[i].Step(faceFrame.TimeStamp.GetSeconds(), faceFrame.shapeValues[i]);
				}
			}
		}
	}
}
