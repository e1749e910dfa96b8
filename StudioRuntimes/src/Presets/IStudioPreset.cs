/*
 * Declares presets as equatable records with an id, editable name and type, plus a generic form
 * carrying typed data with update and data comparison.
 */
using System;

namespace StudioRuntimes.Presets
{
	public interface IStudioPreset : IEquatable<IStudioPreset>
	{
		bool CanBeModified { get; }
		string PresetId { get; }
		string PresetName { get; set; }
		StudioPresetType PresetType { get; }
		string PresetTypeName { get; }
	}

	public interface IStudioPreset<T> : IStudioPreset
	{
		T PresetData { get; }

		void UpdatePresetData(T presetData);
		bool PresetDataEquals(IStudioPreset<T> other);
	}
}
