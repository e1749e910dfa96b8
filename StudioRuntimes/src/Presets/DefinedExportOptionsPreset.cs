/*
 * Built-in, read-only export preset: its id is the enum member's name and its display name is that
 * member's description.
 */
using Entities.Extensions;
using EntitiesExporters.Export;

namespace StudioRuntimes.Presets
{
	public class DefinedExportOptionsPreset : DefinedPresetBase<ExportOptions>, IExportOptionsPreset
	{
		public DefinedExportOptionsPreset(DefinedExportOptionsPresets preset, ExportOptions presetData) : base(preset.ToString(), preset.GetDescription(), StudioPresetType.EXPORT_OPTIONS, presetData) { }
	}
}
