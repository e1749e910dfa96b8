/*
 * Declares a preset whose data is a FaceCorrectionConfiguration, adding no members.
 */
using Entities.Animation.Constraints;

namespace StudioRuntimes.Presets
{
	public interface IFaceFiltersPreset : IStudioPreset<FaceCorrectionConfiguration>
	{
	}
}
