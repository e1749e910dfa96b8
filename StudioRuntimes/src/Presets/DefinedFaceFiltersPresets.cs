using System.ComponentModel;

namespace StudioRuntimes.Presets
{
	/// <summary>
	/// Built-in face filters presets; the name is the preset id, the description its shown name.
	/// </summary>
	public enum DefinedFaceFiltersPresets
	{
		[Description("Default")]
		DEFAULT,
		[Description("Carson Reed (iPhone 14)")]
		CARSON_REED_IPHONE14
	}
}
