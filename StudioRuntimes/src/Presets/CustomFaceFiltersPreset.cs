/*
 * User-created face correction preset, built from a stored preset record holding its configuration
 * as JSON.
 */
using System;
using Entities.Animation.Constraints;
using Newtonsoft.Json;

namespace StudioRuntimes.Presets
{
    [System.Serializable]
    public class CustomFaceFiltersPreset : CustomPresetBase<FaceCorrectionConfiguration>, IFaceFiltersPreset
    {
	    [JsonConstructor]
	    public CustomFaceFiltersPreset(GarmeDor.models.RmpPreset preset) : base(preset) { }
    }
}
