/*
 * User-created export options preset, built from a stored preset record whose JSON data holds the
 * options.
 */
using System;
using EntitiesExporters.Export;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Presets
{
	[System.Serializable]
	public class CustomExportOptionsPreset : CustomPresetBase<ExportOptions>, IExportOptionsPreset
	{
		[JsonConstructor]
		public CustomExportOptionsPreset(GarmeDor.models.RmpPreset preset) : base(preset) { }
	}
}
