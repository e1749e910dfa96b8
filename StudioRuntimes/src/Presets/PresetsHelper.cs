/*
 * Three switch expressions translate preset kinds one to one between StudioPresetType and
 * RmpPresetType, and from a studio kind to the class its data is read as. Each throws
 * NotImplementedException, carrying the value's name, for a kind it does not list, so a kind added
 * to either enum must be added to every switch.
 */
using System;
using Entities.Animation.Constraints;
using Entities.Components;
using EntitiesExporters.Export;
using GarmeDor.models;

namespace StudioRuntimes.Presets
{
	/// <summary>
	/// Maps preset kinds between the studio and the stored records, and to their data classes.
	/// </summary>
	public static class PresetsHelper
	{
		public static StudioPresetType ToStudioPresetType(this RmpPresetType type) => type switch
		{
			RmpPresetType.ACTOR_PROFILE => StudioPresetType.ACTOR_PROFILE,
			RmpPresetType.EXPORT_OPTIONS => StudioPresetType.EXPORT_OPTIONS,
			RmpPresetType.FACE_FILTERS => StudioPresetType.FACE_FILTERS,
			_ => throw new NotImplementedException(type.ToString()),
		};

		/// <summary>
		/// Reads the record's PresetType first, so a null preset throws NullReferenceException
		/// before any mapping.
		/// </summary>
		public static StudioPresetType ToStudioPresetType(RmpPreset preset) => preset.PresetType.ToStudioPresetType();

		public static RmpPresetType ToRmpPresetType(this StudioPresetType type) => type switch
		{
			StudioPresetType.ACTOR_PROFILE => RmpPresetType.ACTOR_PROFILE,
			StudioPresetType.EXPORT_OPTIONS => RmpPresetType.EXPORT_OPTIONS,
			StudioPresetType.FACE_FILTERS => RmpPresetType.FACE_FILTERS,
			_ => throw new NotImplementedException(type.ToString()),
		};

		public static Type StudioPresetDataType(StudioPresetType type) => type switch
		{
			StudioPresetType.ACTOR_PROFILE => typeof(ActorProfileData),
			StudioPresetType.EXPORT_OPTIONS => typeof(ExportOptions),
			StudioPresetType.FACE_FILTERS => typeof(FaceCorrectionConfiguration),
			_ => throw new NotImplementedException(type.ToString()),
		};
	}
}
