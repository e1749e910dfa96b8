/*
 * Root of all presets: it holds the id, name, and type, and identifies a preset by its id alone.
 * Two presets with the same id are equal and have the same hash code, even if their names or data
 * differ.
 */
using System;
using Entities.Extensions;
using Newtonsoft.Json;

namespace StudioRuntimes.Presets
{
	[System.Serializable]
	public abstract class StudioPreset : IStudioPreset
	{
		public abstract bool CanBeModified { get; }

		public string PresetId { get; }
		public string PresetName { get; set; }
		public StudioPresetType PresetType { get; }
		public string PresetTypeName { get; }

		[JsonConstructor]
		public StudioPreset(string presetId, string presetName, StudioPresetType presetType)
		{
			// A null id or name throws at construction, so equality and hashing can rely on
			// PresetId being non-null.
			PresetId = presetId ?? throw new ArgumentNullException(nameof(presetId));
			PresetName = presetName ?? throw new ArgumentNullException(nameof(presetName));
			PresetType = presetType;
			// The type description is read once here; it is not recomputed if the type's
			// description changes later.
			PresetTypeName = PresetType.GetDescription();
		}

		public bool Equals(IStudioPreset other)
		{
			return other != null && PresetId == other.PresetId;
		}

		public override bool Equals(object obj) => obj is IStudioPreset other && Equals(other);

		public override int GetHashCode() => PresetId.GetHashCode();
		
		public override string ToString() => $"Preset ID: {PresetId}";
	}
}
