/*
 * User-created actor profile preset whose name follows the profile's own name and whose dimensions
 * are rescaled whenever its data changes.
 */
using Entities.Components;
using Entities.Helper;
using Newtonsoft.Json;

namespace StudioRuntimes.Presets
{
	[System.Serializable]
	public class CustomActorProfilePreset : CustomPresetBase<ActorProfileData>, IActorProfilePreset
	{
		[JsonConstructor]
		public CustomActorProfilePreset(GarmeDor.models.RmpPreset preset) : base(preset) { }

		public override void UpdatePresetData(ActorProfileData presetData)
		{
			base.UpdatePresetData(presetData);
			PresetName = presetData.Name;
			// This runs after the base has stored the new data, so the scaling applies to the
			// updated PresetData.
			ActorProfileHelper.AutoScaleDimensions(PresetData);
		}
	}
}
