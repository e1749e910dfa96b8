using System.ComponentModel;

namespace StudioRuntimes.Presets
{
	/// <summary>
	/// Kind of a preset; the description is the name shown to the user.
	/// </summary>
	public enum StudioPresetType
	{
		[Description("Actor profile")]
		ACTOR_PROFILE,
		[Description("Export options")]
		EXPORT_OPTIONS,
		[Description("Face filters")]
		FACE_FILTERS
	}
}
