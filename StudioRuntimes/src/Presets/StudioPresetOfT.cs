/*
 * Adds typed preset data on top of the base preset and never allows that data to be null. Data can
 * be replaced through a virtual method that subclasses extend, and it can be compared to another
 * preset's data separately from the id-based equality.
 */
using System;
using Newtonsoft.Json;

namespace StudioRuntimes.Presets
{
	[System.Serializable]
	public abstract class StudioPreset<T> : StudioPreset, IStudioPreset<T>
	{
		public T PresetData { get; private set; }

		[JsonConstructor]
		public StudioPreset(string presetId, string presetName, StudioPresetType presetType, T presetData) : base(presetId, presetName, presetType)
		{
			PresetData = presetData ?? throw new ArgumentNullException(nameof(presetData));
		}
		
		/// <summary>
		/// Subclasses that override this must call the base so the null check and the assignment
		/// still happen.
		/// </summary>
		public virtual void UpdatePresetData(T presetData) => PresetData = presetData ?? throw new ArgumentNullException(nameof(presetData));

		public bool PresetDataEquals(IStudioPreset<T> other)
		{
			if (PresetData == null) return false;
			if (other == null || other.PresetData == null) return false;
			// This uses T's own Equals, so unless T overrides it the comparison is by reference.
			return PresetData.Equals(other.PresetData);
		}
		
		public override string ToString() => $"Preset ID: {PresetId}\n{PresetData}";
	}
}
