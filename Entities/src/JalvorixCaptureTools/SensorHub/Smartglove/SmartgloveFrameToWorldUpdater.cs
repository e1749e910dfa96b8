/*
 * Turns smartglove SensorHubFrames into entities. CreateLiveInputRoot names a root entity from the
 * product ID and the side bit. UpdateFrameToWorld gives that root a SmartglovesComponent on first
 * use, then creates or reuses a child entity for each sensor address. It maps each frame's sensor
 * values onto the child's MCUSensorComponent and finally rebuilds the hierarchy.
 */
using Entities.Abstractions.Helper;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Jalvorix.Configuration;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
	public class SmartgloveFrameToWorldUpdater : SensorHubFrameToWorldUpdater<SmartglovesComponent>
	{
		public override Entity CreateLiveInputRoot(SensorHubFrame frame)
		{
			// Bit 0 of HubStatus set means left, as in SmartgloveFrameDeserializer.IsRight.
			bool isLeft = (frame.HubStatus & 1) == 1;
			string gloveName = ConvertGloveIDToGloveName(frame.UserProductID, !isLeft);
			return EntityFactory.CreateAnimatableEntityWithTransform(gloveName);
		}
		
		public override SmartglovesComponent UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame)
		{
			SmartglovesComponent rootComponent = this.SyncGloveRoot(rootEntity, frame);
			for (int i = 0; i < frame.sensorCount; ++i)
			{
				this.SyncSensor(frame.sensors[i], rootComponent, false);
			}
			
			rootComponent.RebuildHierarchyForEMF();
			return rootComponent;
		}

		private SmartglovesComponent SyncGloveRoot(Entity rootEntity, SensorHubFrame frame)
		{
			string gloveProductID = frame.UserProductID;

			SmartglovesComponent rootComponent = rootEntity.GetComponent<SmartglovesComponent>();
			// Initialize runs only when the component is first added. LateInitialize and the
			// timestamp copy run on every frame.
			if (rootComponent == null)
			{
				rootComponent = rootEntity.AddComponent<SmartglovesComponent>();
				rootComponent.Initialize(gloveProductID, frame.WiFiApiVersion, frame.HubStatus);
			}
			rootComponent.timeStamp = frame.TimeStamp;
			
			rootComponent.LateInitialize(frame.HubStatus);

			return rootComponent;
		}

		private void SyncSensor(SensorHubFrameMCU mcu, SmartglovesComponent rootComponent, bool addToWorld)
		{

			// A child entity is created the first time a sensor address appears. Later frames
			// reuse it through the root's lookup.
			if (!rootComponent.TryGetMCUComponentForSensorType(mcu.addr, out var sensorComponent))
			{
				var sensor = EntityFactory.CreateEntityWithTransform(this.ConvertMCUSensorToEntitiesName(mcu));
				// UpdateFrameToWorld passes false, so new sensors are only parented to the root,
				// not added as world roots.
				if (addToWorld) rootComponent.entity.world.AddEntityAsRoot(sensor);
				sensor.SetParent(rootComponent.entity, false);
				// Spreads new sensors along x by address: address 6 with sign -1 gives x = -0.6.
				sensor.transform.localPosition = new System.Numerics.Vector3(mcu.addr / 10f * rootComponent.sign, 1f, 0f);
				sensorComponent = sensor.AddComponent<MCUSensorComponent>();
				sensorComponent.isSmartglove = true;
				sensorComponent.positionOffset = SmartGlovesNewtonRelations.GetDefaultPositionOffset(mcu.addr, rootComponent.IsRight);
				// Only the sensor at address 6 also gets the side's default hub rotation offset.
				if (mcu.addr == 6)
				{
					sensorComponent.calibrationOffset = SmartGlovesNewtonRelations.GetDefaultHubRotationOffset(rootComponent.IsRight);
				}

				// This is called only after a new sensor component has been added.
				rootComponent.RefreshSensorComponents();
			}
			this.MapMCUToSensorComponent(sensorComponent, ref mcu);
		}

		private string ConvertMCUSensorToEntitiesName(SensorHubFrameMCU sensor)
		{
			return "0x" + sensor.HEX;
		}

		/// <summary>
		/// For example, ID "AB12" and right give "Smartgloves (AB12) Right".
		/// </summary>
		public static string ConvertGloveIDToGloveName(string gloveID, bool right)
		{
			return $"Smartgloves ({gloveID}) {(right ? "Right" : "Left")}";
		}
	}
}
