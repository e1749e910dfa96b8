/*
 * Holds the per-face correction settings as one serializable struct: the on/off switches for
 * calibration, multipliers, collisions, auto corrections, the blink range and eye sync, plus
 * per-region multipliers, per-eye blink limits and the eye sync threshold. The parameterless
 * constructor writes every property from the private constants, and DEFAULT is built through it,
 * so a freshly constructed value and DEFAULT hold the same numbers. A value made with
 * default(FaceCorrectionConfiguration), or an array element, skips that constructor, leaving every
 * multiplier at 0 and ApplyCollisions false. The two internal constants are not properties and are
 * never serialized.
 */
using System;
using System.Diagnostics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// With MessagePackObject(true), MessagePack keys each member by its property name rather than
	/// by an integer index.
	/// </summary>
	[Serializable][MessagePackObject(true)]
	public struct FaceCorrectionConfiguration
	{
		/// <summary>
		/// Static readonly struct, so its properties cannot be set through this field, and each
		/// read hands the caller its own copy to modify.
		/// </summary>
		public static readonly FaceCorrectionConfiguration DEFAULT = new();

		const bool IS_CALIBRATION_RUNNING_DEFAULT = false;
		const bool APPLY_COLLISIONS_DEFAULT = true;
		const bool APPLY_MULTIPLIERS_DEFAULT = false;

		/// <summary>
		/// The four multiplier defaults of 1 sit in the middle of the 0 and 2 passed to each
		/// multiplier's ExposedPropertyFloat attribute.
		/// </summary>
		const bool APPLY_AUTO_CORRECTIONS_DEFAULT = false;
		const float BROWS_MULT_DEFAULT = 1;
		const float EYES_MULT_DEFAULT = 1;
		const float JAW_MULT_DEFAULT = 1;
		const float MOUTH_MULT_DEFAULT = 1;

		/// <summary>
		/// The blink defaults put each dead zone (.1) below that eye's max (.5), and all four lie
		/// between the 0 and 1 passed to their attributes.
		/// </summary>
		const float LEFT_BLINKING_DEAD_ZONE_DEFAULT = .1f;
		const float LEFT_BLINKING_MAX_DEFAULT = .5f;
		const float RIGHT_BLINKING_DEAD_ZONE_DEFAULT = .1f;
		const float RIGHT_BLINKING_MAX_DEFAULT = .5f;

		const float SYNC_EYES_THRESHOLD = 25; // The tolerable eye rotation differential between left and right eye
		const bool IS_APPLY_EYES_SYNC_DEFAULT = false;
		const bool IS_APPLY_EYES_BLINK_RANGE_DEFAULT = false;


		/// <summary>
		/// Dead zone that prevents lips from rolling inward.
		/// </summary>
		internal const float MOUTH_FROWN_DEAD_ZONE = .15f;

		/// <summary>
		/// A value at which the system should start averaging multiple corrections.
		/// Compared against a "scalar" that dictates combined multiple corrections in a mutually exclusice area.
		/// When a preference needs to be selected, this value is summed 
		/// with the current buffer to make averaging more "sticky".
		/// </summary>
		internal const float AVERAGING_CORRECTION_THRESHOLD_BUFFER = .2f;



		/// <summary>
		/// Every property follows the same pattern: a camelCase JSON name, an auto-property whose
		/// getter is readonly so it can be read on readonly instances without a defensive copy, and
		/// a backing field hidden from the debugger so only the property shows.
		/// </summary>
		[JsonProperty("isCalibrationRunning"), ExposedProperty("Is Calibration Running", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool IsCalibrationRunning { readonly get; set; }

		[JsonProperty("applyMultipliers"), ExposedProperty("Apply Multipliers", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool ApplyMultipliers { readonly get; set; }

		[JsonProperty("applyCollisions"), ExposedProperty("Apply Collisions", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool ApplyCollisions { readonly get; set; }

		[JsonProperty("applyAutoCorrections"), ExposedProperty("Apply Auto Corrections", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool ApplyAutoCorrections { readonly get; set; }

		[JsonProperty("browsMult"), ExposedPropertyFloat("Brows Multiplier", true, 0, 2f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float BrowsMult { readonly get; set; }

		[JsonProperty("eyesMult"), ExposedPropertyFloat("Eyes Multiplier", true, 0, 2f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float EyesMult { readonly get; set; }

		[JsonProperty("jawMult"), ExposedPropertyFloat("Jaw Multiplier", true, 0, 2f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float JawMult { readonly get; set; }

		[JsonProperty("mouthMult"), ExposedPropertyFloat("Mouth Multiplier", true, 0, 2f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float MouthMult { readonly get; set; }

		[JsonProperty("applyEyeBlinkRange"), ExposedProperty("Apply Eyes Blink Range", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool ApplyEyeBlinkRange { readonly get; set; }

		[JsonProperty("leftBlinkingDeadZone"), ExposedPropertyFloat("Left Blinking Dead Zone", true, 0, 1f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float LeftBlinkingDeadZone { readonly get; set; }

		[JsonProperty("leftBlinkingMax"), ExposedPropertyFloat("Left Blinking Max", true, 0, 1f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float LeftBlinkingMax { readonly get; set; }

		[JsonProperty("rightBlinkingDeadZone"), ExposedPropertyFloat("Right Blinking Dead Zone", true, 0, 1f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float RightBlinkingDeadZone { readonly get; set; }

		[JsonProperty("rightBlinkingMax"), ExposedPropertyFloat("Right Blinking Max", true, 0, 1f, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float RightBlinkingMax { readonly get; set; }

		[JsonProperty("isApplyEyesSync"), ExposedProperty("Sync Eyes", false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public bool IsApplyEyesSync { readonly get; set; }

		/// <summary>
		/// Its default, SYNC_EYES_THRESHOLD of 25, lies between the 0 and 100 passed to the
		/// attribute.
		/// </summary>
		[JsonProperty("syncEyesThreshold"), ExposedPropertyFloat("Sync Eyes Threshold", true, 0, 100, false, false)]
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)] public float SyncEyesThreshold { readonly get; set; }



		/// <summary>
		/// Json.NET calls this constructor and then sets only the properties found in the JSON, so
		/// a key missing from stored data keeps its default here instead of falling to zero or
		/// false.
		/// </summary>
		[JsonConstructor] public FaceCorrectionConfiguration()
		{
			IsCalibrationRunning = IS_CALIBRATION_RUNNING_DEFAULT;
			ApplyMultipliers = APPLY_MULTIPLIERS_DEFAULT;
			ApplyCollisions = APPLY_COLLISIONS_DEFAULT;
			ApplyAutoCorrections = APPLY_AUTO_CORRECTIONS_DEFAULT;

			BrowsMult = BROWS_MULT_DEFAULT;
			EyesMult = EYES_MULT_DEFAULT;
			JawMult = JAW_MULT_DEFAULT;
			MouthMult = MOUTH_MULT_DEFAULT;

			ApplyEyeBlinkRange = IS_APPLY_EYES_BLINK_RANGE_DEFAULT;

			LeftBlinkingDeadZone = LEFT_BLINKING_DEAD_ZONE_DEFAULT;
			LeftBlinkingMax = LEFT_BLINKING_MAX_DEFAULT;
			RightBlinkingDeadZone = RIGHT_BLINKING_DEAD_ZONE_DEFAULT;
			RightBlinkingMax = RIGHT_BLINKING_MAX_DEFAULT;

			IsApplyEyesSync = IS_APPLY_EYES_SYNC_DEFAULT;
			SyncEyesThreshold = SYNC_EYES_THRESHOLD;
		}

		/// <summary>
		/// Readonly, so calling it on DEFAULT makes no defensive copy; the text uses the
		/// JsonProperty names, and the static DEFAULT and the constants are left out.
		/// </summary>
		public override readonly string ToString() => JsonConvert.SerializeObject(this);
	}
}
