/*
 * Base for user-created presets that can be modified. It is built from a stored preset record and
 * keeps that record's creation time, modification time, and author.
 */
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Presets
{
	public abstract class CustomPresetBase<T> : StudioPreset<T>, ICustomPreset
	{
		public long CreatedAt { get; }
		public long LastModified { get; }
		public UserId CreatedBy { get; }

		public override bool CanBeModified => true;


		/// <summary>
		/// The record's preset_data JSON is deserialized into T; if that yields null, the base
		/// constructor throws ArgumentNullException.
		/// </summary>
		public CustomPresetBase(GarmeDor.models.RmpPreset preset) : base(
			preset.preset_id,
			preset.name,
			PresetsHelper.ToStudioPresetType(preset),
			JsonConvert.DeserializeObject<T>(preset.preset_data))
		{
			CreatedAt = preset.created_at;
			LastModified = preset.last_modified;
			CreatedBy = preset.created_by;
		}
	}
}
