using System.ComponentModel;

namespace StudioRuntimes.Presets
{
	/// <summary>
	/// Built-in export options presets; the name is the preset id, the description its shown name.
	/// </summary>
	public enum DefinedExportOptionsPresets
	{
		[Description("Default")]
		DEFAULT,
		[Description("Unreal Engine")]
		UNREAL_ENGINE
	}
}
