/*
 * Base for built-in presets, which always report that they cannot be modified.
 */
namespace StudioRuntimes.Presets
{
	public abstract class DefinedPresetBase<T> : StudioPreset<T>
	{
		public override bool CanBeModified => false;
		public DefinedPresetBase(string presetId, string presetName, StudioPresetType presetType, T presetData) : base(presetId, presetName, presetType, presetData) { }
	}
}
