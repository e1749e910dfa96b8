using EntityTypes;
using EntityTypes.LiveInputFrames;
using Entities.Components.LiveInput;
using Entities.Pipeline;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
	/// <summary>
	/// Copies SensorHubFrame data into a suit root entity and one child entity per known sensor,
	/// creating the children the first time they are needed.
	/// </summary>
	public class SmartsuitProFrameToWorldUpdater : SensorHubFrameToWorldUpdater<SmartsuitProComponent>
	{
		public override Entity CreateLiveInputRoot(SensorHubFrame frame)
		{
			string suitName = ConvertSuitIDToSuitName(frame.UserProductID);
			return EntityFactory.CreateAnimatableEntityWithTransform(suitName);
		}

		public override SmartsuitProComponent UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame = null)
		{
			var suit = SyncSuitRoot(frame, rootEntity);

			// This walks frame.sensorCount entries, including slots not populated by this packet,
			// so a child entity can exist for every listed address.
			for (int i = 0; i < frame.sensorCount; ++i)
			{
				SyncSensor(frame.sensors[i], suit, false);
			}

			return suit;
		}

		private SmartsuitProComponent SyncSuitRoot(SensorHubFrame frame, Entity rootEntity)
		{
			var suit = rootEntity.AddComponentIfNotExist<SmartsuitProComponent>();

			suit.SetDeviceID(frame.UserProductID);

			suit.SetIsSmartsuitPro2(frame.isSmartsuitPro2);
			suit.SetIsInBoostMode(frame.isBoostModeEnabled);

			suit.timeStamp = frame.TimeStamp;

			return suit;
		}

		private void SyncSensor(SensorHubFrameMCU mcuFrame, SmartsuitProComponent rootComponent, bool addToWorld)
		{
			var type = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(mcuFrame.addr);
			// Slots with addresses that have no sensor type are skipped and never get an entity.
			if(type == SmartsuitMCUSensorType.Unknown)
			{
				return;
			}

			if(!rootComponent.TryGetMCUComponentForSensorType(type, out MCUSensorComponent component))
			{
				var sensorEntity = EntityFactory.CreateEntityWithTransform(ConvertMCUSensorToEntitiesName(mcuFrame));
				if(addToWorld) rootComponent.entity.world.AddEntityAsRoot(sensorEntity);
				sensorEntity.SetParent(rootComponent.entity, false);
				component = sensorEntity.AddComponent<MCUSensorComponent>();

				// The root component is keeping a cached copy of each MCU sensor component, so we need refresh the root so that a new MCU sensor can
				// be populated. If we kept MCU sensors always at a fixed index and populated them in the SensorHubFrame, we wouldn't need to refresh
				// the component references, because the index location wouldn't change.
				rootComponent.RefreshSensorComponents();
			}

			MapMCUToSensorComponent(component, ref mcuFrame);
		}

		private string ConvertMCUSensorToEntitiesName(SensorHubFrameMCU sensor)
		{
			SmartsuitMCUSensorType type = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(sensor.addr);
			// The entity name is the type name followed by the hex address in parentheses.
			return $"{type.ToString()} ({sensor.HEX})"; // preserve this output type - other places parse the entity name
		}

		public static string ConvertSuitIDToSuitName(string suitID)
		{
			return $"Smartsuit Pro ({suitID})";
		}
	}
}
