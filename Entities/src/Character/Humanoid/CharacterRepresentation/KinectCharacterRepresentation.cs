/*
 * Supplies a fixed, exact-name bone map that BaseDirectCharacterRepresentation obtains through
 * GetHumanoidCharacterBoneMap.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	public class KinectCharacterRepresentation : BaseDirectCharacterRepresentation
	{
		protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap() => characterBoneMap;

		/// <summary>
		/// Built once and shared by every instance. Each entry names the source joint that fills a
		/// body bone, so the names are shifted along the limbs: UpperArm takes the shoulder joint,
		/// Hand the wrist, Foot the ankle and Toes the foot joint.
		/// </summary>
		private static HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, new Dictionary<HumanBodyBone, string>()
		{
			{ HumanBodyBone.Hips, "Pelvis"},

			{ HumanBodyBone.Spine, "spineNaval"},
			{ HumanBodyBone.Chest, "spineChest"},

			{ HumanBodyBone.Neck, "neck"},
			{ HumanBodyBone.Head, "Head"},

			{ HumanBodyBone.LeftShoulder, "leftClavicle"},
			{ HumanBodyBone.LeftUpperArm, "leftShoulder"},
			{ HumanBodyBone.LeftLowerArm, "leftElbow"},
			{ HumanBodyBone.LeftHand, "LeftWrist"},

			{ HumanBodyBone.RightShoulder, "RightClavicle"},
			{ HumanBodyBone.RightUpperArm, "RightShoulder"},
			{ HumanBodyBone.RightLowerArm, "RightElbow"},
			{ HumanBodyBone.RightHand, "RightWrist"},

			{ HumanBodyBone.LeftUpperLeg, "LeftHip"},
			{ HumanBodyBone.LeftLowerLeg, "LeftKnee"},
			{ HumanBodyBone.LeftFoot, "LeftAnkle"},
			{ HumanBodyBone.LeftToes, "LeftFoot"},

			{ HumanBodyBone.RightUpperLeg, "RightHip"},
			{ HumanBodyBone.RightLowerLeg, "RightKnee"},
			{ HumanBodyBone.RightFoot, "RightAnkle"},
			{ HumanBodyBone.RightToes, "RightFoot"}
		});
	}
}
