/*
 * Declares a preset whose data is an ExportOptions, adding no members.
 */
using EntitiesExporters.Export;

namespace StudioRuntimes.Presets
{
	public interface IExportOptionsPreset : IStudioPreset<ExportOptions>
	{
	}
}
