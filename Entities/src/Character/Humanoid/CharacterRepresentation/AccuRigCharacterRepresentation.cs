/*
 * Supplies a fixed table from humanoid bones to CC_Base_ node names, which the base class's
 * GetNewView uses to find bone entities in a loaded hierarchy. GetNewView first reads the Hips
 * entry, CC_Base_Hip, and searches for a node with children whose name contains it in any letter
 * case. Any text before that match becomes a prefix that every child of the pelvis node must
 * share. Each non-mesh entity is then compared with prefix plus each table name using this table's
 * Exact pattern, which ignores case. Two entities matching the same bone mark the view invalid,
 * and ApplyRepresentation later hands each found entity to the HumanoidComponent above the
 * hierarchy.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// The table holds 60 entries: hips, waist, two spine slots, neck, head, four bones per arm,
    /// four per leg, three joints per finger and eight twist bones. Spine02 has no entry and
    /// Spine03 takes CC_Base_Spine02, so the model's second spine node drives the upper spine slot,
    /// while Neck takes CC_Base_NeckTwist01 rather than a plain neck node. Thumbs use Metacarpal,
    /// Proximal and Distal, but the other fingers use Proximal, Medial and Distal with no
    /// Metacarpal, so those slots stay unmapped.
    /// </summary>
    public class AccuRigCharacterRepresentation : BaseDirectCharacterRepresentation
    {
        /// <summary>
        /// Every instance returns the same static table, read once per GetNewView call, so changing
        /// its entries changes every AccuRig view built afterwards. Example: a root named
        /// Model_CC_Base_Hip whose children all start with Model_ gives prefix Model_, and LeftHand
        /// is then found only on a node named Model_CC_Base_L_Hand in any letter case. The
        /// children's prefix test compares case exactly, so a child named model_CC_Base_Waist would
        /// reject that pelvis node and the search would move on.
        /// </summary>
        protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap() => characterBoneMap;

        //Bone mapping based on CC_Base_Armature
        private static HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap(
            HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
            new Dictionary<HumanBodyBone, string> {
                {HumanBodyBone.Hips, "CC_Base_Hip"},
                {HumanBodyBone.LowerBelly, "CC_Base_Waist"},
                {HumanBodyBone.Spine01, "CC_Base_Spine01"},
                {HumanBodyBone.Spine03, "CC_Base_Spine02"},
                {HumanBodyBone.Neck, "CC_Base_NeckTwist01"},
                {HumanBodyBone.Head, "CC_Base_Head"},
                {HumanBodyBone.LeftShoulder, "CC_Base_L_Clavicle"},
                {HumanBodyBone.LeftUpperArm, "CC_Base_L_Upperarm"},
                {HumanBodyBone.LeftForeArm, "CC_Base_L_Forearm"},
                {HumanBodyBone.LeftHand, "CC_Base_L_Hand"},
                {HumanBodyBone.RightShoulder, "CC_Base_R_Clavicle"},
                {HumanBodyBone.RightUpperArm, "CC_Base_R_Upperarm"},
                {HumanBodyBone.RightForeArm, "CC_Base_R_Forearm"},
                {HumanBodyBone.RightHand, "CC_Base_R_Hand"},
                {HumanBodyBone.LeftUpperLeg, "CC_Base_L_Thigh"},
                {HumanBodyBone.LeftLowerLeg, "CC_Base_L_Calf"},
                {HumanBodyBone.LeftFoot, "CC_Base_L_Foot"},
                {HumanBodyBone.LeftToes, "CC_Base_L_ToeBase"},
                {HumanBodyBone.RightUpperLeg, "CC_Base_R_Thigh"},
                {HumanBodyBone.RightLowerLeg, "CC_Base_R_Calf"},
                {HumanBodyBone.RightFoot, "CC_Base_R_Foot"},
                {HumanBodyBone.RightToes, "CC_Base_R_ToeBase"},
                {HumanBodyBone.LeftFinger1Metacarpal, "CC_Base_L_Thumb1"},
                {HumanBodyBone.LeftFinger1Proximal, "CC_Base_L_Thumb2"},
                {HumanBodyBone.LeftFinger1Distal, "CC_Base_L_Thumb3"},
                {HumanBodyBone.LeftFinger2Proximal, "CC_Base_L_Index1"},
                {HumanBodyBone.LeftFinger2Medial, "CC_Base_L_Index2"},
                {HumanBodyBone.LeftFinger2Distal, "CC_Base_L_Index3"},
                {HumanBodyBone.LeftFinger3Proximal, "CC_Base_L_Mid1"},
                {HumanBodyBone.LeftFinger3Medial, "CC_Base_L_Mid2"},
                {HumanBodyBone.LeftFinger3Distal, "CC_Base_L_Mid3"},
                {HumanBodyBone.LeftFinger4Proximal, "CC_Base_L_Ring1"},
                {HumanBodyBone.LeftFinger4Medial, "CC_Base_L_Ring2"},
                {HumanBodyBone.LeftFinger4Distal, "CC_Base_L_Ring3"},
                {HumanBodyBone.LeftFinger5Proximal, "CC_Base_L_Pinky1"},
                {HumanBodyBone.LeftFinger5Medial, "CC_Base_L_Pinky2"},
                {HumanBodyBone.LeftFinger5Distal, "CC_Base_L_Pinky3"},
                {HumanBodyBone.RightFinger1Metacarpal, "CC_Base_R_Thumb1"},
                {HumanBodyBone.RightFinger1Proximal, "CC_Base_R_Thumb2"},
                {HumanBodyBone.RightFinger1Distal, "CC_Base_R_Thumb3"},
                {HumanBodyBone.RightFinger2Proximal, "CC_Base_R_Index1"},
                {HumanBodyBone.RightFinger2Medial, "CC_Base_R_Index2"},
                {HumanBodyBone.RightFinger2Distal, "CC_Base_R_Index3"},
                {HumanBodyBone.RightFinger3Proximal, "CC_Base_R_Mid1"},
                {HumanBodyBone.RightFinger3Medial, "CC_Base_R_Mid2"},
                {HumanBodyBone.RightFinger3Distal, "CC_Base_R_Mid3"},
                {HumanBodyBone.RightFinger4Proximal, "CC_Base_R_Ring1"},
                {HumanBodyBone.RightFinger4Medial, "CC_Base_R_Ring2"},
                {HumanBodyBone.RightFinger4Distal, "CC_Base_R_Ring3"},
                {HumanBodyBone.RightFinger5Proximal, "CC_Base_R_Pinky1"},
                {HumanBodyBone.RightFinger5Medial, "CC_Base_R_Pinky2"},
                {HumanBodyBone.RightFinger5Distal, "CC_Base_R_Pinky3"},

                {HumanBodyBone.LeftArmTwist, "CC_Base_L_UpperarmTwist01"},
                {HumanBodyBone.LeftForeArmTwist, "CC_Base_L_ForearmTwist01"},
                {HumanBodyBone.RightArmTwist, "CC_Base_R_UpperarmTwist01"},
                {HumanBodyBone.RightForeArmTwist, "CC_Base_R_ForearmTwist01"},
                {HumanBodyBone.LeftUpperLegTwist, "CC_Base_L_ThighTwist01"},
                {HumanBodyBone.LeftLowerLegTwist, "CC_Base_L_CalfTwist01"},
                {HumanBodyBone.RightUpperLegTwist, "CC_Base_R_ThighTwist01"},
                {HumanBodyBone.RightLowerLegTwist, "CC_Base_R_CalfTwist01"},
            }
        );
    }
}
