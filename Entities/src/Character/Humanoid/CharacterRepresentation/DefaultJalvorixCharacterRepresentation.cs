/*
 * Supplies the bone table for Jalvorix skeletons to the base class's GetNewView. That method reads
 * the Hips entry, finds a node with children whose lowercased name contains hips, and treats any
 * text before it as a prefix every child must share. For example, a node Rig_Hips with children
 * Rig_Spine1 and Rig_LeftThigh gives prefix Rig_, and LeftForeArm is then sought as
 * Rig_LeftForeArm. Each non-mesh entity is compared with the prefixed names, ignoring case, and a
 * second entity matching a bone already found makes the view invalid.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Bone scheme for Jalvorix skeletons. Its names are short and mostly equal to the standard
    /// bone names. It matches with Exact, so "LeftArm" never matches "LeftForeArm". Finger 1 has no
    /// Medial entry, and every finger has a Metacarpal entry.
    /// </summary>
    public class DefaultJalvorixCharacterRepresentation : BaseDirectCharacterRepresentation
    {
        /// <summary>
        /// Every instance returns the same static table of 61 entries with no twist bones, so twist
        /// slots always stay unmapped for these skeletons. The spine is shifted by one: Spine1
        /// feeds LowerBelly, and Spine2 to Spine4 feed Spine01 to Spine03. Legs use Thigh and Shin
        /// names, so a skeleton whose legs are named otherwise leaves those bones unmapped while
        /// IsValid stays true; GetNumberOfBonesMapped reports how many entries were found.
        /// </summary>
        protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap() => characterBoneMap;
        
        //Simplified mapping of animator bones to target arm skeleton from Jalvorix
        private static HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap(
            HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
            new Dictionary<HumanBodyBone, string> {
                {HumanBodyBone.Hips, "Hips"},
                {HumanBodyBone.LowerBelly, "Spine1"},
                {HumanBodyBone.Spine01, "Spine2"},
                {HumanBodyBone.Spine02, "Spine3"},
                {HumanBodyBone.Spine03, "Spine4"},
                {HumanBodyBone.Neck, "Neck"},
                {HumanBodyBone.Head, "Head"},
                {HumanBodyBone.LeftShoulder, "LeftShoulder"},
                {HumanBodyBone.LeftUpperArm, "LeftArm"},
                {HumanBodyBone.LeftForeArm, "LeftForeArm"},
                {HumanBodyBone.LeftHand, "LeftHand"},
                {HumanBodyBone.RightShoulder, "RightShoulder"},
                {HumanBodyBone.RightUpperArm, "RightArm"},
                {HumanBodyBone.RightForeArm, "RightForeArm"},
                {HumanBodyBone.RightHand, "RightHand"},
                {HumanBodyBone.LeftUpperLeg, "LeftThigh"},
                {HumanBodyBone.LeftLowerLeg, "LeftShin"},
                {HumanBodyBone.LeftFoot, "LeftFoot"},
                {HumanBodyBone.LeftToes, "LeftToe"},
                {HumanBodyBone.RightUpperLeg, "RightThigh"},
                {HumanBodyBone.RightLowerLeg, "RightShin"},
                {HumanBodyBone.RightFoot, "RightFoot"},
                {HumanBodyBone.RightToes, "RightToe"},
                {HumanBodyBone.LeftFinger1Metacarpal, "LeftFinger1Metacarpal"},
                {HumanBodyBone.LeftFinger1Proximal, "LeftFinger1Proximal"},
                {HumanBodyBone.LeftFinger1Distal, "LeftFinger1Distal"},
                {HumanBodyBone.LeftFinger2Metacarpal, "LeftFinger2Metacarpal"},
                {HumanBodyBone.LeftFinger2Proximal, "LeftFinger2Proximal"},
                {HumanBodyBone.LeftFinger2Medial, "LeftFinger2Medial"},
                {HumanBodyBone.LeftFinger2Distal, "LeftFinger2Distal"},
                {HumanBodyBone.LeftFinger3Metacarpal, "LeftFinger3Metacarpal"},
                {HumanBodyBone.LeftFinger3Proximal, "LeftFinger3Proximal"},
                {HumanBodyBone.LeftFinger3Medial, "LeftFinger3Medial"},
                {HumanBodyBone.LeftFinger3Distal, "LeftFinger3Distal"},
                {HumanBodyBone.LeftFinger4Metacarpal, "LeftFinger4Metacarpal"},
                {HumanBodyBone.LeftFinger4Proximal, "LeftFinger4Proximal"},
                {HumanBodyBone.LeftFinger4Medial, "LeftFinger4Medial"},
                {HumanBodyBone.LeftFinger4Distal, "LeftFinger4Distal"},
                {HumanBodyBone.LeftFinger5Metacarpal, "LeftFinger5Metacarpal"},
                {HumanBodyBone.LeftFinger5Proximal, "LeftFinger5Proximal"},
                {HumanBodyBone.LeftFinger5Medial, "LeftFinger5Medial"},
                {HumanBodyBone.LeftFinger5Distal, "LeftFinger5Distal"},
                {HumanBodyBone.RightFinger1Metacarpal, "RightFinger1Metacarpal"},
                {HumanBodyBone.RightFinger1Proximal, "RightFinger1Proximal"},
                {HumanBodyBone.RightFinger1Distal, "RightFinger1Distal"},
                {HumanBodyBone.RightFinger2Metacarpal, "RightFinger2Metacarpal"},
                {HumanBodyBone.RightFinger2Proximal, "RightFinger2Proximal"},
                {HumanBodyBone.RightFinger2Medial, "RightFinger2Medial"},
                {HumanBodyBone.RightFinger2Distal, "RightFinger2Distal"},
                {HumanBodyBone.RightFinger3Metacarpal, "RightFinger3Metacarpal"},
                {HumanBodyBone.RightFinger3Proximal, "RightFinger3Proximal"},
                {HumanBodyBone.RightFinger3Medial, "RightFinger3Medial"},
                {HumanBodyBone.RightFinger3Distal, "RightFinger3Distal"},
                {HumanBodyBone.RightFinger4Metacarpal, "RightFinger4Metacarpal"},
                {HumanBodyBone.RightFinger4Proximal, "RightFinger4Proximal"},
                {HumanBodyBone.RightFinger4Medial, "RightFinger4Medial"},
                {HumanBodyBone.RightFinger4Distal, "RightFinger4Distal"},
                {HumanBodyBone.RightFinger5Metacarpal, "RightFinger5Metacarpal"},
                {HumanBodyBone.RightFinger5Proximal, "RightFinger5Proximal"},
                {HumanBodyBone.RightFinger5Medial, "RightFinger5Medial"},
                {HumanBodyBone.RightFinger5Distal, "RightFinger5Distal"}
            }
        );
    }
}
