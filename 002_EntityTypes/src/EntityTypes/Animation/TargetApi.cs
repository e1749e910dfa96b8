using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace EntityTypes.Animation
{
	/// <summary>
	/// Values from HIPS up index the mirror and parent tables, so order here must match both tables
	/// entry for entry.
	/// </summary>
	public enum HumanBodyBone
	{
				NONE = -1,

		HIPS = 0,
		SPINE,
		SPINE2,
		SPINE3,
		CHEST,
		NECK,
		HEAD,

		LEFT_UPPER_LEG,
		RIGHT_UPPER_LEG,
		LEFT_LOWER_LEG,
		RIGHT_LOWER_LEG,
		LEFT_FOOT,
		RIGHT_FOOT,
		LEFT_TOE,
		RIGHT_TOE,

		LEFT_SHOULDER,
		RIGHT_SHOULDER,
		LEFT_UPPER_ARM,
		RIGHT_UPPER_ARM,
		LEFT_LOWER_ARM,
		RIGHT_LOWER_ARM,
		LEFT_HAND,
		RIGHT_HAND,

		LEFT_THUMB_METACARPAL,
		RIGHT_THUMB_METACARPAL,
		LEFT_THUMB_PROXIMAL,
		RIGHT_THUMB_PROXIMAL,
		LEFT_THUMB_DISTAL,
		RIGHT_THUMB_DISTAL,

		LEFT_INDEX_METACARPAL,
		RIGHT_INDEX_METACARPAL,
		LEFT_INDEX_PROXIMAL,
		RIGHT_INDEX_PROXIMAL,
		LEFT_INDEX_MEDIAL,
		RIGHT_INDEX_MEDIAL,
		LEFT_INDEX_DISTAL,
		RIGHT_INDEX_DISTAL,

		LEFT_MIDDLE_METACARPAL,
		RIGHT_MIDDLE_METACARPAL,
		LEFT_MIDDLE_PROXIMAL,
		RIGHT_MIDDLE_PROXIMAL,
		LEFT_MIDDLE_MEDIAL,
		RIGHT_MIDDLE_MEDIAL,
		LEFT_MIDDLE_DISTAL,
		RIGHT_MIDDLE_DISTAL,

		LEFT_RING_METACARPAL,
		RIGHT_RING_METACARPAL,
		LEFT_RING_PROXIMAL,
		RIGHT_RING_PROXIMAL,
		LEFT_RING_MEDIAL,
		RIGHT_RING_MEDIAL,
		LEFT_RING_DISTAL,
		RIGHT_RING_DISTAL,

		LEFT_LITTLE_METACARPAL,
		RIGHT_LITTLE_METACARPAL,
		LEFT_LITTLE_PROXIMAL,
		RIGHT_LITTLE_PROXIMAL,
		LEFT_LITTLE_MEDIAL,
		RIGHT_LITTLE_MEDIAL,
		LEFT_LITTLE_DISTAL,
		RIGHT_LITTLE_DISTAL,

		LEFT_UPPER_ARM_ROLL,
		LEFT_LOWER_ARM_ROLL,
		RIGHT_UPPER_ARM_ROLL,
		RIGHT_LOWER_ARM_ROLL,
		LEFT_UPPER_LEG_ROLL,
		LEFT_LOWER_LEG_ROLL,
		RIGHT_UPPER_LEG_ROLL,
		RIGHT_LOWER_LEG_ROLL,

				/// <summary>
				/// LAST marks the end of the list and has an entry in both tables.
				/// </summary>
				LAST, 	}


		[JsonConverter(typeof(StringEnumConverter))]
	public enum BalancedNewtonPose
	{
		[EnumMember(Value = "tpose")]
		TPose,
		[EnumMember(Value = "straight-arms-down")]
		StraightArmsDown,
		[EnumMember(Value = "straight-arms-forward")]
		StraightArmsForward
	}

		public static class HumanBodyBoneUtils
	{
		/// <summary>
				/// Used as a lookup  
				/// Get - for a given HumanBodyBone we get the Mirrored counterpart
				/// </summary>
		static readonly int[] s_mirrorHumanBodyBoneMapping = {
			(int) HumanBodyBone.HIPS,
			(int) HumanBodyBone.SPINE,
			(int) HumanBodyBone.SPINE2,
			(int) HumanBodyBone.SPINE3,
			(int) HumanBodyBone.CHEST,
			(int) HumanBodyBone.NECK,
			(int) HumanBodyBone.HEAD,

			(int) HumanBodyBone.RIGHT_UPPER_LEG,
			(int) HumanBodyBone.LEFT_UPPER_LEG,
			(int) HumanBodyBone.RIGHT_LOWER_LEG,
			(int) HumanBodyBone.LEFT_LOWER_LEG,
			(int) HumanBodyBone.RIGHT_FOOT,
			(int) HumanBodyBone.LEFT_FOOT,
			(int) HumanBodyBone.RIGHT_TOE,
			(int) HumanBodyBone.LEFT_TOE,

			(int) HumanBodyBone.RIGHT_SHOULDER,
			(int) HumanBodyBone.LEFT_SHOULDER,
			(int) HumanBodyBone.RIGHT_UPPER_ARM,
			(int) HumanBodyBone.LEFT_UPPER_ARM,
			(int) HumanBodyBone.RIGHT_LOWER_ARM,
			(int) HumanBodyBone.LEFT_LOWER_ARM,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_THUMB_METACARPAL,
			(int) HumanBodyBone.LEFT_THUMB_METACARPAL,
			(int) HumanBodyBone.RIGHT_THUMB_PROXIMAL,
			(int) HumanBodyBone.LEFT_THUMB_PROXIMAL,
			(int) HumanBodyBone.RIGHT_THUMB_DISTAL,
			(int) HumanBodyBone.LEFT_THUMB_DISTAL,

			(int) HumanBodyBone.RIGHT_INDEX_METACARPAL,
			(int) HumanBodyBone.LEFT_INDEX_METACARPAL,
			(int) HumanBodyBone.RIGHT_INDEX_PROXIMAL,
			(int) HumanBodyBone.LEFT_INDEX_PROXIMAL,
			(int) HumanBodyBone.RIGHT_INDEX_MEDIAL,
			(int) HumanBodyBone.LEFT_INDEX_MEDIAL,
			(int) HumanBodyBone.RIGHT_INDEX_DISTAL,
			(int) HumanBodyBone.LEFT_INDEX_DISTAL,

			(int) HumanBodyBone.RIGHT_MIDDLE_METACARPAL,
			(int) HumanBodyBone.LEFT_MIDDLE_METACARPAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_PROXIMAL,
			(int) HumanBodyBone.LEFT_MIDDLE_PROXIMAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_MEDIAL,
			(int) HumanBodyBone.LEFT_MIDDLE_MEDIAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_DISTAL,
			(int) HumanBodyBone.LEFT_MIDDLE_DISTAL,

			(int) HumanBodyBone.RIGHT_RING_METACARPAL,
			(int) HumanBodyBone.LEFT_RING_METACARPAL,
			(int) HumanBodyBone.RIGHT_RING_PROXIMAL,
			(int) HumanBodyBone.LEFT_RING_PROXIMAL,
			(int) HumanBodyBone.RIGHT_RING_MEDIAL,
			(int) HumanBodyBone.LEFT_RING_MEDIAL,
			(int) HumanBodyBone.RIGHT_RING_DISTAL,
			(int) HumanBodyBone.LEFT_RING_DISTAL,

			(int) HumanBodyBone.RIGHT_LITTLE_METACARPAL,
			(int) HumanBodyBone.LEFT_LITTLE_METACARPAL,
			(int) HumanBodyBone.RIGHT_LITTLE_PROXIMAL,
			(int) HumanBodyBone.LEFT_LITTLE_PROXIMAL,
			(int) HumanBodyBone.RIGHT_LITTLE_MEDIAL,
			(int) HumanBodyBone.LEFT_LITTLE_MEDIAL,
			(int) HumanBodyBone.RIGHT_LITTLE_DISTAL,
			(int) HumanBodyBone.LEFT_LITTLE_DISTAL,

			(int) HumanBodyBone.RIGHT_UPPER_ARM_ROLL,
			(int) HumanBodyBone.RIGHT_LOWER_ARM_ROLL,
			(int) HumanBodyBone.LEFT_UPPER_ARM_ROLL,
			(int) HumanBodyBone.LEFT_LOWER_ARM_ROLL,
			(int) HumanBodyBone.RIGHT_UPPER_LEG_ROLL,
			(int) HumanBodyBone.RIGHT_LOWER_LEG_ROLL,
			(int) HumanBodyBone.LEFT_UPPER_LEG_ROLL,
			(int) HumanBodyBone.LEFT_LOWER_LEG_ROLL,

			(int) HumanBodyBone.LAST, 		};

				/// <summary>
				/// Centre bones map to themselves and left and right swap, so mirroring twice gives
				/// the original bone.
				/// </summary>
				public static HumanBodyBone GetMirrorBone(HumanBodyBone bone)
		{
			if (bone == HumanBodyBone.NONE)
				return HumanBodyBone.NONE;
			// NONE is handled above because -1 cannot index the table.
			return (HumanBodyBone) s_mirrorHumanBodyBoneMapping[(int) bone];
		}

		/// <summary>
				/// A table ready for lookup of a given HumanBoneBone to the HumanBoneBone it's parented to
				/// </summary>
		static readonly int[] s_parentHumanBodyBoneMapping = new[]
		{
			-1,
			(int) HumanBodyBone.HIPS,
			(int) HumanBodyBone.SPINE,
			(int) HumanBodyBone.SPINE2,
			(int) HumanBodyBone.SPINE3,
			(int) HumanBodyBone.CHEST,
			(int) HumanBodyBone.NECK,
			(int) HumanBodyBone.HIPS,
			(int) HumanBodyBone.HIPS,

			(int) HumanBodyBone.LEFT_UPPER_LEG,
			(int) HumanBodyBone.RIGHT_UPPER_LEG,
			(int) HumanBodyBone.LEFT_LOWER_LEG,
			(int) HumanBodyBone.RIGHT_LOWER_LEG,
			(int) HumanBodyBone.LEFT_FOOT,
			(int) HumanBodyBone.RIGHT_FOOT,

			(int) HumanBodyBone.CHEST,
			(int) HumanBodyBone.CHEST,
			(int) HumanBodyBone.LEFT_SHOULDER,
			(int) HumanBodyBone.RIGHT_SHOULDER,
			(int) HumanBodyBone.LEFT_UPPER_ARM,
			(int) HumanBodyBone.RIGHT_UPPER_ARM,
			(int) HumanBodyBone.LEFT_LOWER_ARM,
			(int) HumanBodyBone.RIGHT_LOWER_ARM,

			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_THUMB_METACARPAL,
			(int) HumanBodyBone.RIGHT_THUMB_METACARPAL,
			(int) HumanBodyBone.LEFT_THUMB_PROXIMAL,
			(int) HumanBodyBone.RIGHT_THUMB_PROXIMAL,

			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_INDEX_METACARPAL,
			(int) HumanBodyBone.RIGHT_INDEX_METACARPAL,
			(int) HumanBodyBone.LEFT_INDEX_PROXIMAL,
			(int) HumanBodyBone.RIGHT_INDEX_PROXIMAL,
			(int) HumanBodyBone.LEFT_INDEX_MEDIAL,
			(int) HumanBodyBone.RIGHT_INDEX_MEDIAL,

			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_MIDDLE_METACARPAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_METACARPAL,
			(int) HumanBodyBone.LEFT_MIDDLE_PROXIMAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_PROXIMAL,
			(int) HumanBodyBone.LEFT_MIDDLE_MEDIAL,
			(int) HumanBodyBone.RIGHT_MIDDLE_MEDIAL,

			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_RING_METACARPAL,
			(int) HumanBodyBone.RIGHT_RING_METACARPAL,
			(int) HumanBodyBone.LEFT_RING_PROXIMAL,
			(int) HumanBodyBone.RIGHT_RING_PROXIMAL,
			(int) HumanBodyBone.LEFT_RING_MEDIAL,
			(int) HumanBodyBone.RIGHT_RING_MEDIAL,

			(int) HumanBodyBone.LEFT_HAND,
			(int) HumanBodyBone.RIGHT_HAND,
			(int) HumanBodyBone.LEFT_LITTLE_METACARPAL,
			(int) HumanBodyBone.RIGHT_LITTLE_METACARPAL,
			(int) HumanBodyBone.LEFT_LITTLE_PROXIMAL,
			(int) HumanBodyBone.RIGHT_LITTLE_PROXIMAL,
			(int) HumanBodyBone.LEFT_LITTLE_MEDIAL,
			(int) HumanBodyBone.RIGHT_LITTLE_MEDIAL,

			(int) HumanBodyBone.LEFT_UPPER_ARM,
			(int) HumanBodyBone.LEFT_LOWER_ARM,
			(int) HumanBodyBone.RIGHT_UPPER_ARM,
			(int) HumanBodyBone.RIGHT_LOWER_ARM,
			(int) HumanBodyBone.LEFT_UPPER_LEG,
			(int) HumanBodyBone.LEFT_LOWER_LEG,
			(int) HumanBodyBone.RIGHT_UPPER_LEG,
			(int) HumanBodyBone.RIGHT_LOWER_LEG,

			-1,
		};

				/// <summary>
				/// HIPS is the root and maps to -1, which is the value of NONE.
				/// </summary>
				public static HumanBodyBone GetParentBone(HumanBodyBone bone)
		{
			if (bone == HumanBodyBone.NONE)
				return HumanBodyBone.NONE;

			// Roll bones take the limb segment they share a name with as parent, for example
			// LEFT_LOWER_ARM_ROLL under LEFT_LOWER_ARM.
			return (HumanBodyBone) s_parentHumanBodyBoneMapping[(int) bone];
		}
	}
}
