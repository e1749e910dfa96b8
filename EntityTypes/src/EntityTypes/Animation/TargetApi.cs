/*
 * Defines the humanoid bone identifiers, a pose-name enum serialised as JSON strings, and two
 * lookups that give each bone its mirrored counterpart and its parent. HumanBodyBone values from
 * HIPS (0) to LAST (69) double as indices into the two static int tables in HumanBodyBoneUtils,
 * each holding 70 entries. GetMirrorBone and GetParentBone return NONE for NONE and otherwise cast
 * the table entry back to a bone. Alias names share the numeric value of a canonical bone, so any
 * spelling reaches the same table slot. Adding or reordering a canonical bone therefore needs the
 * same change at the same position in both tables.
 */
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
				/// <summary>
				/// NONE sits before HIPS so that HIPS can be pinned to 0 and each later canonical
				/// member counts up by one from it.
				/// </summary>
				NONE = -1,

		HIPS = 0,
		SPINE,
		SPINE2,
		SPINE3,
		CHEST,
		NECK,
		HEAD,

		/// <summary>
		/// From here to RIGHT_LITTLE_DISTAL (60), each left bone is immediately followed by its
		/// right twin, left on odd values and right on even, for example LEFT_UPPER_LEG 7 and
		/// RIGHT_UPPER_LEG 8. The mirror table swaps each such neighbouring pair.
		/// </summary>
		LEFT_UPPER_LEG,
		RIGHT_UPPER_LEG,
		LEFT_LOWER_LEG,
		RIGHT_LOWER_LEG,
		LEFT_FOOT,
		RIGHT_FOOT,
		LEFT_TOE,
		RIGHT_TOE,

		/// <summary>
		/// LEFT_SHOULDER (15) and RIGHT_SHOULDER (16) both take CHEST as parent in the parent
		/// table, not a spine bone.
		/// </summary>
		LEFT_SHOULDER,
		RIGHT_SHOULDER,
		LEFT_UPPER_ARM,
		RIGHT_UPPER_ARM,
		LEFT_LOWER_ARM,
		RIGHT_LOWER_ARM,
		LEFT_HAND,
		RIGHT_HAND,

		/// <summary>
		/// The thumb has no MEDIAL joint, so it spans six values, 23 to 28, while each of the four
		/// fingers after it spans eight: index 29-36, middle 37-44, ring 45-52 and little 53-60.
		/// </summary>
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

		/// <summary>
		/// Roll bones are grouped by side rather than interleaved, so mirroring pairs values two
		/// apart: 61 with 63, 62 with 64, 65 with 67 and 66 with 68.
		/// </summary>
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
				LAST,

				// The names the humanoid code uses: a name for a bone above takes its value, so both
				// spellings mean the same bone. The other bones come after LAST and have no entry in
				// the mirror and parent tables.
				Chest = CHEST,
				/// <summary>
				/// Members sharing a value are one value to the runtime. Enum.ToString on such a
				/// value may return any of its names, and Enum.GetValues lists it once per name, so
				/// code that walks this enum sees the same bone several times.
				/// </summary>
				Head = HEAD,
				Hip = HIPS,
				Hips = HIPS,
				/// <summary>
				/// LastBone equals LAST, 69, which has entries in both tables: LAST mirrors to
				/// itself and its parent is -1.
				/// </summary>
				LastBone = LAST,
				/// <summary>
				/// The arm roll spellings split between the two roll bones: ArmTwist, ShoulderRoll,
				/// ShoulderTwist and BUpperArmT1 name the upper roll, while ArmRoll, ForeArmTwist,
				/// LowerArmTwist and BLowerArmT1 name the lower one.
				/// </summary>
				LeftArmRoll = LEFT_LOWER_ARM_ROLL,
				LeftArmTwist = LEFT_UPPER_ARM_ROLL,
				LeftBLowerArmT1 = LEFT_LOWER_ARM_ROLL,
				LeftBLowerLegT1 = LEFT_LOWER_LEG_ROLL,
				LeftBUpperArmT1 = LEFT_UPPER_ARM_ROLL,
				LeftBUpperLegT1 = LEFT_UPPER_LEG_ROLL,
				/// <summary>
				/// CalfRoll names the lower leg roll and ThighRoll the upper one, matching the
				/// LowerLegTwist and UpperLegTwist spellings.
				/// </summary>
				LeftCalfRoll = LEFT_LOWER_LEG_ROLL,
				LeftFinger1Distal = LEFT_THUMB_DISTAL,
				LeftFinger1Metacarpal = LEFT_THUMB_METACARPAL,
				LeftFinger1Proximal = LEFT_THUMB_PROXIMAL,
				LeftFinger2Distal = LEFT_INDEX_DISTAL,
				LeftFinger2Medial = LEFT_INDEX_MEDIAL,
				LeftFinger2Metacarpal = LEFT_INDEX_METACARPAL,
				LeftFinger2Proximal = LEFT_INDEX_PROXIMAL,
				LeftFinger3Distal = LEFT_MIDDLE_DISTAL,
				LeftFinger3Medial = LEFT_MIDDLE_MEDIAL,
				LeftFinger3Metacarpal = LEFT_MIDDLE_METACARPAL,
				LeftFinger3Proximal = LEFT_MIDDLE_PROXIMAL,
				LeftFinger4Distal = LEFT_RING_DISTAL,
				LeftFinger4Medial = LEFT_RING_MEDIAL,
				LeftFinger4Metacarpal = LEFT_RING_METACARPAL,
				LeftFinger4Proximal = LEFT_RING_PROXIMAL,
				LeftFinger5Distal = LEFT_LITTLE_DISTAL,
				LeftFinger5Medial = LEFT_LITTLE_MEDIAL,
				LeftFinger5Metacarpal = LEFT_LITTLE_METACARPAL,
				LeftFinger5Proximal = LEFT_LITTLE_PROXIMAL,
				LeftFoot = LEFT_FOOT,
				LeftForeArm = LEFT_LOWER_ARM,
				LeftForeArmTwist = LEFT_LOWER_ARM_ROLL,
				LeftHand = LEFT_HAND,
				LeftIndexDistal = LEFT_INDEX_DISTAL,
				/// <summary>
				/// The Intermediate and Medial spellings both resolve to the MEDIAL joint of the
				/// same finger.
				/// </summary>
				LeftIndexIntermediate = LEFT_INDEX_MEDIAL,
				LeftIndexMedial = LEFT_INDEX_MEDIAL,
				LeftIndexMetacarpal = LEFT_INDEX_METACARPAL,
				LeftIndexProximal = LEFT_INDEX_PROXIMAL,
				LeftLittleDistal = LEFT_LITTLE_DISTAL,
				LeftLittleIntermediate = LEFT_LITTLE_MEDIAL,
				LeftLittleMedial = LEFT_LITTLE_MEDIAL,
				LeftLittleMetacarpal = LEFT_LITTLE_METACARPAL,
				LeftLittleProximal = LEFT_LITTLE_PROXIMAL,
				LeftLowerArm = LEFT_LOWER_ARM,
				LeftLowerArmTwist = LEFT_LOWER_ARM_ROLL,
				LeftLowerLeg = LEFT_LOWER_LEG,
				LeftLowerLegTwist = LEFT_LOWER_LEG_ROLL,
				LeftMiddleDistal = LEFT_MIDDLE_DISTAL,
				LeftMiddleIntermediate = LEFT_MIDDLE_MEDIAL,
				LeftMiddleMedial = LEFT_MIDDLE_MEDIAL,
				LeftMiddleMetacarpal = LEFT_MIDDLE_METACARPAL,
				LeftMiddleProximal = LEFT_MIDDLE_PROXIMAL,
				LeftPinkyDistal = LEFT_LITTLE_DISTAL,
				LeftPinkyIntermediate = LEFT_LITTLE_MEDIAL,
				LeftPinkyMetacarpal = LEFT_LITTLE_METACARPAL,
				LeftPinkyProximal = LEFT_LITTLE_PROXIMAL,
				LeftRingDistal = LEFT_RING_DISTAL,
				LeftRingIntermediate = LEFT_RING_MEDIAL,
				LeftRingMedial = LEFT_RING_MEDIAL,
				LeftRingMetacarpal = LEFT_RING_METACARPAL,
				LeftRingProximal = LEFT_RING_PROXIMAL,
				LeftShoulder = LEFT_SHOULDER,
				LeftShoulderRoll = LEFT_UPPER_ARM_ROLL,
				LeftShoulderTwist = LEFT_UPPER_ARM_ROLL,
				LeftThighRoll = LEFT_UPPER_LEG_ROLL,
				LeftThumbDistal = LEFT_THUMB_DISTAL,
				LeftThumbMetacarpal = LEFT_THUMB_METACARPAL,
				LeftThumbProximal = LEFT_THUMB_PROXIMAL,
				LeftToes = LEFT_TOE,
				LeftUpperArm = LEFT_UPPER_ARM,
				LeftUpperLeg = LEFT_UPPER_LEG,
				LeftUpperLegTwist = LEFT_UPPER_LEG_ROLL,
				/// <summary>
				/// The numbered finger names count from the hand outward, 1 for METACARPAL through
				/// 4 for DISTAL. The thumb forms stop at 3 because the thumb has no MEDIAL joint.
				/// </summary>
				Left_index_1 = LEFT_INDEX_METACARPAL,
				Left_index_2 = LEFT_INDEX_PROXIMAL,
				Left_index_3 = LEFT_INDEX_MEDIAL,
				Left_index_4 = LEFT_INDEX_DISTAL,
				Left_little_1 = LEFT_LITTLE_METACARPAL,
				Left_little_2 = LEFT_LITTLE_PROXIMAL,
				Left_little_3 = LEFT_LITTLE_MEDIAL,
				Left_little_4 = LEFT_LITTLE_DISTAL,
				Left_middle_1 = LEFT_MIDDLE_METACARPAL,
				Left_middle_2 = LEFT_MIDDLE_PROXIMAL,
				Left_middle_3 = LEFT_MIDDLE_MEDIAL,
				Left_middle_4 = LEFT_MIDDLE_DISTAL,
				Left_ring_1 = LEFT_RING_METACARPAL,
				Left_ring_2 = LEFT_RING_PROXIMAL,
				Left_ring_3 = LEFT_RING_MEDIAL,
				Left_ring_4 = LEFT_RING_DISTAL,
				Left_thumb_1 = LEFT_THUMB_METACARPAL,
				Left_thumb_2 = LEFT_THUMB_PROXIMAL,
				Left_thumb_3 = LEFT_THUMB_DISTAL,
				Neck = NECK,
				/// <summary>
				/// The right-side names repeat the left-side list value for value. Each Left alias
				/// and its Right counterpart are therefore one apart within 7 to 60, and two apart
				/// among the roll bones, for example LeftArmRoll 62 and RightArmRoll 64.
				/// </summary>
				RightArmRoll = RIGHT_LOWER_ARM_ROLL,
				RightArmTwist = RIGHT_UPPER_ARM_ROLL,
				RightBLowerArmT1 = RIGHT_LOWER_ARM_ROLL,
				RightBLowerLegT1 = RIGHT_LOWER_LEG_ROLL,
				RightBUpperArmT1 = RIGHT_UPPER_ARM_ROLL,
				RightBUpperLegT1 = RIGHT_UPPER_LEG_ROLL,
				RightCalfRoll = RIGHT_LOWER_LEG_ROLL,
				RightFinger1Distal = RIGHT_THUMB_DISTAL,
				RightFinger1Metacarpal = RIGHT_THUMB_METACARPAL,
				RightFinger1Proximal = RIGHT_THUMB_PROXIMAL,
				RightFinger2Distal = RIGHT_INDEX_DISTAL,
				RightFinger2Medial = RIGHT_INDEX_MEDIAL,
				RightFinger2Metacarpal = RIGHT_INDEX_METACARPAL,
				RightFinger2Proximal = RIGHT_INDEX_PROXIMAL,
				RightFinger3Distal = RIGHT_MIDDLE_DISTAL,
				RightFinger3Medial = RIGHT_MIDDLE_MEDIAL,
				RightFinger3Metacarpal = RIGHT_MIDDLE_METACARPAL,
				RightFinger3Proximal = RIGHT_MIDDLE_PROXIMAL,
				RightFinger4Distal = RIGHT_RING_DISTAL,
				RightFinger4Medial = RIGHT_RING_MEDIAL,
				RightFinger4Metacarpal = RIGHT_RING_METACARPAL,
				RightFinger4Proximal = RIGHT_RING_PROXIMAL,
				RightFinger5Distal = RIGHT_LITTLE_DISTAL,
				RightFinger5Medial = RIGHT_LITTLE_MEDIAL,
				RightFinger5Metacarpal = RIGHT_LITTLE_METACARPAL,
				RightFinger5Proximal = RIGHT_LITTLE_PROXIMAL,
				RightFoot = RIGHT_FOOT,
				RightForeArm = RIGHT_LOWER_ARM,
				RightForeArmTwist = RIGHT_LOWER_ARM_ROLL,
				RightHand = RIGHT_HAND,
				RightIndexDistal = RIGHT_INDEX_DISTAL,
				RightIndexIntermediate = RIGHT_INDEX_MEDIAL,
				RightIndexMedial = RIGHT_INDEX_MEDIAL,
				RightIndexMetacarpal = RIGHT_INDEX_METACARPAL,
				RightIndexProximal = RIGHT_INDEX_PROXIMAL,
				RightLittleDistal = RIGHT_LITTLE_DISTAL,
				RightLittleIntermediate = RIGHT_LITTLE_MEDIAL,
				RightLittleMedial = RIGHT_LITTLE_MEDIAL,
				RightLittleMetacarpal = RIGHT_LITTLE_METACARPAL,
				RightLittleProximal = RIGHT_LITTLE_PROXIMAL,
				RightLowerArm = RIGHT_LOWER_ARM,
				RightLowerArmTwist = RIGHT_LOWER_ARM_ROLL,
				RightLowerLeg = RIGHT_LOWER_LEG,
				RightLowerLegTwist = RIGHT_LOWER_LEG_ROLL,
				RightMiddleDistal = RIGHT_MIDDLE_DISTAL,
				RightMiddleIntermediate = RIGHT_MIDDLE_MEDIAL,
				RightMiddleMedial = RIGHT_MIDDLE_MEDIAL,
				RightMiddleMetacarpal = RIGHT_MIDDLE_METACARPAL,
				RightMiddleProximal = RIGHT_MIDDLE_PROXIMAL,
				RightPinkyDistal = RIGHT_LITTLE_DISTAL,
				RightPinkyIntermediate = RIGHT_LITTLE_MEDIAL,
				RightPinkyMetacarpal = RIGHT_LITTLE_METACARPAL,
				RightPinkyProximal = RIGHT_LITTLE_PROXIMAL,
				RightRingDistal = RIGHT_RING_DISTAL,
				RightRingIntermediate = RIGHT_RING_MEDIAL,
				RightRingMedial = RIGHT_RING_MEDIAL,
				RightRingMetacarpal = RIGHT_RING_METACARPAL,
				RightRingProximal = RIGHT_RING_PROXIMAL,
				RightShoulder = RIGHT_SHOULDER,
				RightShoulderRoll = RIGHT_UPPER_ARM_ROLL,
				RightShoulderTwist = RIGHT_UPPER_ARM_ROLL,
				RightThighRoll = RIGHT_UPPER_LEG_ROLL,
				RightThumbDistal = RIGHT_THUMB_DISTAL,
				RightThumbMetacarpal = RIGHT_THUMB_METACARPAL,
				RightThumbProximal = RIGHT_THUMB_PROXIMAL,
				RightToes = RIGHT_TOE,
				RightUpperArm = RIGHT_UPPER_ARM,
				RightUpperLeg = RIGHT_UPPER_LEG,
				RightUpperLegTwist = RIGHT_UPPER_LEG_ROLL,
				Right_index_1 = RIGHT_INDEX_METACARPAL,
				Right_index_2 = RIGHT_INDEX_PROXIMAL,
				Right_index_3 = RIGHT_INDEX_MEDIAL,
				Right_index_4 = RIGHT_INDEX_DISTAL,
				Right_little_1 = RIGHT_LITTLE_METACARPAL,
				Right_little_2 = RIGHT_LITTLE_PROXIMAL,
				Right_little_3 = RIGHT_LITTLE_MEDIAL,
				Right_little_4 = RIGHT_LITTLE_DISTAL,
				Right_middle_1 = RIGHT_MIDDLE_METACARPAL,
				Right_middle_2 = RIGHT_MIDDLE_PROXIMAL,
				Right_middle_3 = RIGHT_MIDDLE_MEDIAL,
				Right_middle_4 = RIGHT_MIDDLE_DISTAL,
				Right_ring_1 = RIGHT_RING_METACARPAL,
				Right_ring_2 = RIGHT_RING_PROXIMAL,
				Right_ring_3 = RIGHT_RING_MEDIAL,
				Right_ring_4 = RIGHT_RING_DISTAL,
				Right_thumb_1 = RIGHT_THUMB_METACARPAL,
				Right_thumb_2 = RIGHT_THUMB_PROXIMAL,
				Right_thumb_3 = RIGHT_THUMB_DISTAL,
				Spine = SPINE,
				Spine2 = SPINE2,
				Spine3 = SPINE3,
				/// <summary>
				/// Unknown has NONE's value, -1, so both lookups return it unchanged through their
				/// early NONE check.
				/// </summary>
				Unknown = NONE,

				/// <summary>
				/// Jaw at 70 is the first value past LAST (69). From here on, the explicitly
				/// numbered entries lie outside the 0 to 69 index range of both tables, while
				/// entries assigned from a canonical name fall inside it.
				/// </summary>
				Jaw = 70,
				/// <summary>
				/// LeftFootIK carries LEFT_FOOT's value, so the mirror and parent lookups treat it
				/// as that foot.
				/// </summary>
				LeftFootIK = LEFT_FOOT,
				LeftFootThumbProximal = 72,
				LeftIndexTip = 73,
				LeftLittleTip = 74,
				LeftMiddleTip = 75,
				/// <summary>
				/// LeftPM3 and LeftPM5 are plain aliases of LEFT_LOWER_ARM_ROLL and LEFT_HAND, so
				/// they use table entries 62 and 21.
				/// </summary>
				LeftPM3 = LEFT_LOWER_ARM_ROLL,
				LeftPM5 = LEFT_HAND,
				LeftRingTip = 78,
				/// <summary>
				/// Unlike the finger Intermediate names, which map to MEDIAL, the thumb's
				/// Intermediate maps to PROXIMAL, since the thumb has no MEDIAL member.
				/// </summary>
				LeftThumbIntermediate = LEFT_THUMB_PROXIMAL,
				LowerBack = 80,
				LowerBelly = SPINE,
				LowerChest = 82,
				LowerSpine = 83,
				RightFootIK = RIGHT_FOOT,
				RightFootThumbProximal = 85,
				RightIndexTip = 86,
				RightLittleTip = 87,
				RightMiddleTip = 88,
				RightPM3 = RIGHT_LOWER_ARM_ROLL,
				RightPM5 = RIGHT_HAND,
				RightRingTip = 91,
				RightThumbIntermediate = RIGHT_THUMB_PROXIMAL,
				/// <summary>
				/// Spine01 and Spine1 both resolve to SPINE2, and Spine03 resolves to CHEST, not to
				/// SPINE and SPINE3 as the digits might suggest.
				/// </summary>
				Spine01 = SPINE2,
				Spine02 = SPINE3,
				Spine03 = CHEST,
				Spine1 = SPINE2,
				UpperBack = 97,
				UpperChest = 98,
				UpperSpine = 99,
				root = 100,
				HeadTop = 101,
				/// <summary>
				/// Total and AssumedLength both equal LAST, 69. That is one less than the 70
				/// entries each table holds, because LAST has its own entry.
				/// </summary>
				Total = LAST,
				AssumedLength = Total,
	}


		/// <summary>
		/// StringEnumConverter writes and reads the EnumMember strings, so TPose travels as "tpose"
		/// in JSON. The members carry no explicit numbers and count from 0 in declaration order.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
	public enum BalancedNewtonPose
	{
		[EnumMember(Value = "tpose")]
		TPose,
		[EnumMember(Value = "straight-arms-down")]
		StraightArmsDown,
		[EnumMember(Value = "straight-arms-forward")]
		StraightArmsForward,
		[EnumMember(Value = "test-pose")]
		TestPose,
		[EnumMember(Value = "kata")]
		Kata,
		[EnumMember(Value = "balanced-sitting")]
		BalancedSitting,
		[EnumMember(Value = "clap-elbows-bend")]
		ClapElbowsBend,
		[EnumMember(Value = "wide-hand")]
		WideHand,
		/// <summary>
		/// Default is an ordinary member with value 8. It is not the enum's default value, which is
		/// TPose at 0.
		/// </summary>
		[EnumMember(Value = "default")]
		Default,
		[EnumMember(Value = "straight")]
		Straight
	}

		/// <summary>
		/// Both tables are indexed by a bone's int value and hold one entry per canonical bone from
		/// HIPS to LAST. The lookups do no range check beyond the NONE case.
		/// </summary>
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
			// Aliases resolve through their shared value. For example, LeftHand is 21 and
			// s_mirrorHumanBodyBoneMapping[21] is RIGHT_HAND (22). HIPS through HEAD, and LAST,
			// map to themselves.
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
			// Walking parents repeatedly ends at NONE. LEFT_INDEX_DISTAL (35) goes to
			// LEFT_INDEX_MEDIAL, LEFT_INDEX_PROXIMAL, LEFT_INDEX_METACARPAL, LEFT_HAND (21),
			// LEFT_LOWER_ARM, LEFT_UPPER_ARM, LEFT_SHOULDER, CHEST, SPINE3, SPINE2, SPINE, HIPS
			// and then -1. LAST also maps straight to -1.
			if (bone == HumanBodyBone.NONE)
				return HumanBodyBone.NONE;

			// Roll bones take the limb segment they share a name with as parent, for example
			// LEFT_LOWER_ARM_ROLL under LEFT_LOWER_ARM.
			return (HumanBodyBone) s_parentHumanBodyBoneMapping[(int) bone];
		}
	}
}
