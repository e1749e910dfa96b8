/*
 * Built-in face filter preset whose id comes from the enum member name and whose display name
 * comes from its description; the preset type is fixed.
 */
using Entities.Animation.Constraints;
using Entities.Extensions;

namespace StudioRuntimes.Presets
{
    public class DefinedFaceFiltersPreset : DefinedPresetBase<FaceCorrectionConfiguration>, IFaceFiltersPreset
    {
	    public DefinedFaceFiltersPreset(DefinedFaceFiltersPresets preset, FaceCorrectionConfiguration presetData) : base(preset.ToString(), preset.GetDescription(), StudioPresetType.FACE_FILTERS, presetData) { }
    }
}
