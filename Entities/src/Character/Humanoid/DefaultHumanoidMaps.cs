using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid
{
    /// <summary>
    /// The bone naming conventions the humanoid auto-mapping knows. Each map names the 61 base
    /// bones (roll bones are left out) as a rig of that convention names them.
    /// </summary>
    public static class DefaultHumanoidMaps
    {
        /// <summary>
        /// Per side and finger: the studio's own name stem and the HumanIK, Unreal and Biped stems.
        /// Finger 1 is the thumb, which has no medial bone.
        /// </summary>
        private static readonly string[] s_fingerStems = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        private static readonly string[] s_ueFingerStems = { "thumb", "index", "middle", "ring", "pinky" };

        /// <summary>
        /// The names the studio's own actor skeleton uses; matched exactly.
        /// </summary>
        public static HumanoidCharacterBoneMap GetJalvorixDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, GetActorNames());

        /// <summary>
        /// Motion library rigs carry a namespace in front of HumanIK-style names
        /// (e.g. "prefix:LeftUpLeg"), so the names are matched at the end.
        /// </summary>
        public static HumanoidCharacterBoneMap GetMotionLibraryDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Post, GetHumanIKNames());

        public static HumanoidCharacterBoneMap GetHumanIKDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, GetHumanIKNames());

        public static HumanoidCharacterBoneMap GetUEDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, GetUENames());

        public static HumanoidCharacterBoneMap GetBipedDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, GetBipedNames());

        public static HumanoidCharacterBoneMap GetKinectDefaultMap() =>
            new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, new Dictionary<HumanBodyBone, string>
            {
                { HumanBodyBone.Hips, "Pelvis" },
                { HumanBodyBone.Spine, "spineNaval" },
                { HumanBodyBone.Chest, "spineChest" },
                { HumanBodyBone.Neck, "neck" },
                { HumanBodyBone.Head, "Head" },
                { HumanBodyBone.LeftShoulder, "leftClavicle" },
                { HumanBodyBone.LeftUpperArm, "leftShoulder" },
                { HumanBodyBone.LeftLowerArm, "leftElbow" },
                { HumanBodyBone.LeftHand, "LeftWrist" },
                { HumanBodyBone.RightShoulder, "RightClavicle" },
                { HumanBodyBone.RightUpperArm, "RightShoulder" },
                { HumanBodyBone.RightLowerArm, "RightElbow" },
                { HumanBodyBone.RightHand, "RightWrist" },
                { HumanBodyBone.LeftUpperLeg, "LeftHip" },
                { HumanBodyBone.LeftLowerLeg, "LeftKnee" },
                { HumanBodyBone.LeftFoot, "LeftAnkle" },
                { HumanBodyBone.LeftToes, "LeftFoot" },
                { HumanBodyBone.RightUpperLeg, "RightHip" },
                { HumanBodyBone.RightLowerLeg, "RightKnee" },
                { HumanBodyBone.RightFoot, "RightAnkle" },
                { HumanBodyBone.RightToes, "RightFoot" },
            });

        /// <summary>
        /// The studio actor's names: Hips, Spine1..Spine4, LeftArm/LeftForeArm, LeftThigh/LeftShin,
        /// LeftFinger1..5 with Metacarpal/Proximal/Medial/Distal.
        /// </summary>
        public static Dictionary<HumanBodyBone, string> GetActorNames()
        {
            var names = new Dictionary<HumanBodyBone, string>
            {
                { HumanBodyBone.HIPS, "Hips" }, { HumanBodyBone.SPINE, "Spine1" }, { HumanBodyBone.SPINE2, "Spine2" },
                { HumanBodyBone.SPINE3, "Spine3" }, { HumanBodyBone.CHEST, "Spine4" }, { HumanBodyBone.NECK, "Neck" },
                { HumanBodyBone.HEAD, "Head" },
            };
            AddSides(names, s => s + "Thigh", s => s + "Shin", s => s + "Foot", s => s + "Toe",
                s => s + "Shoulder", s => s + "Arm", s => s + "ForeArm", s => s + "Hand",
                (s, f, part) => s + "Finger" + (f + 1) + part);
            return names;
        }

        public static Dictionary<HumanBodyBone, string> GetHumanIKNames()
        {
            var names = new Dictionary<HumanBodyBone, string>
            {
                { HumanBodyBone.HIPS, "Hips" }, { HumanBodyBone.SPINE, "Spine" }, { HumanBodyBone.SPINE2, "Spine1" },
                { HumanBodyBone.SPINE3, "Spine2" }, { HumanBodyBone.CHEST, "Spine3" }, { HumanBodyBone.NECK, "Neck" },
                { HumanBodyBone.HEAD, "Head" },
            };
            AddSides(names, s => s + "UpLeg", s => s + "Leg", s => s + "Foot", s => s + "ToeBase",
                s => s + "Shoulder", s => s + "Arm", s => s + "ForeArm", s => s + "Hand",
                (s, f, part) => part == "Metacarpal"
                    ? (f == 0 ? s + "HandThumb1" : s + "InHand" + s_fingerStems[f])
                    : s + "Hand" + s_fingerStems[f] + (f == 0 ? (part == "Proximal" ? "2" : "3") : PhalanxNumber(part)));
            return names;
        }

        public static Dictionary<HumanBodyBone, string> GetUENames()
        {
            var names = new Dictionary<HumanBodyBone, string>
            {
                { HumanBodyBone.HIPS, "pelvis" }, { HumanBodyBone.SPINE, "spine_01" }, { HumanBodyBone.SPINE2, "spine_02" },
                { HumanBodyBone.SPINE3, "spine_03" }, { HumanBodyBone.CHEST, "spine_04" }, { HumanBodyBone.NECK, "neck_01" },
                { HumanBodyBone.HEAD, "head" },
            };
            AddSides(names, s => "thigh_" + Low(s), s => "calf_" + Low(s), s => "foot_" + Low(s), s => "ball_" + Low(s),
                s => "clavicle_" + Low(s), s => "upperarm_" + Low(s), s => "lowerarm_" + Low(s), s => "hand_" + Low(s),
                (s, f, part) => s_ueFingerStems[f] + "_" + (f == 0
                    ? (part == "Metacarpal" ? "01" : part == "Proximal" ? "02" : "03")
                    : (part == "Metacarpal" ? "metacarpal" : "0" + PhalanxNumber(part))) + "_" + Low(s));
            return names;
        }

        public static Dictionary<HumanBodyBone, string> GetBipedNames()
        {
            var names = new Dictionary<HumanBodyBone, string>
            {
                { HumanBodyBone.HIPS, "Bip01 Pelvis" }, { HumanBodyBone.SPINE, "Bip01 Spine" }, { HumanBodyBone.SPINE2, "Bip01 Spine1" },
                { HumanBodyBone.SPINE3, "Bip01 Spine2" }, { HumanBodyBone.CHEST, "Bip01 Spine3" }, { HumanBodyBone.NECK, "Bip01 Neck" },
                { HumanBodyBone.HEAD, "Bip01 Head" },
            };
            AddSides(names, s => Bip(s) + "Thigh", s => Bip(s) + "Calf", s => Bip(s) + "Foot", s => Bip(s) + "Toe0",
                s => Bip(s) + "Clavicle", s => Bip(s) + "UpperArm", s => Bip(s) + "Forearm", s => Bip(s) + "Hand",
                // Biped fingers have no metacarpal: the first finger link is the proximal one.
                (s, f, part) => part == "Metacarpal" && f > 0 ? null
                    : Bip(s) + "Finger" + f + (f == 0
                        ? (part == "Metacarpal" ? "" : part == "Proximal" ? "1" : "2")
                        : (part == "Proximal" ? "" : part == "Medial" ? "1" : "2")));
            return names;
        }

        private static string Low(string side) => side == "Left" ? "l" : "r";
        private static string Bip(string side) => side == "Left" ? "Bip01 L " : "Bip01 R ";
        private static string PhalanxNumber(string part) => part == "Proximal" ? "1" : part == "Medial" ? "2" : "3";

        /// <summary>
        /// Fills the limb and finger bones of both sides from the naming functions given, which
        /// take "Left" or "Right" (and for fingers the finger index 0..4 and the part name).
        /// </summary>
        private static void AddSides(Dictionary<HumanBodyBone, string> names,
            System.Func<string, string> upperLeg, System.Func<string, string> lowerLeg, System.Func<string, string> foot,
            System.Func<string, string> toes, System.Func<string, string> shoulder, System.Func<string, string> upperArm,
            System.Func<string, string> lowerArm, System.Func<string, string> hand,
            System.Func<string, int, string, string> finger)
        {
            foreach (var side in new[] { "Left", "Right" })
            {
                // Base bones alternate left and right, so the right bone is the left one plus one.
                int r = side == "Left" ? 0 : 1;
                names[HumanBodyBone.LEFT_UPPER_LEG + r] = upperLeg(side);
                names[HumanBodyBone.LEFT_LOWER_LEG + r] = lowerLeg(side);
                names[HumanBodyBone.LEFT_FOOT + r] = foot(side);
                names[HumanBodyBone.LEFT_TOE + r] = toes(side);
                names[HumanBodyBone.LEFT_SHOULDER + r] = shoulder(side);
                names[HumanBodyBone.LEFT_UPPER_ARM + r] = upperArm(side);
                names[HumanBodyBone.LEFT_LOWER_ARM + r] = lowerArm(side);
                names[HumanBodyBone.LEFT_HAND + r] = hand(side);
                foreach (var (bone, f, part) in FingerBones(r))
                {
                    var name = finger(side, f, part);
                    if (name != null)
                        names[bone] = name;
                }
            }
        }

        /// <summary>
        /// The finger bones of one side (0 left, 1 right) with their finger index and part name.
        /// </summary>
        internal static IEnumerable<(HumanBodyBone bone, int finger, string part)> FingerBones(int side)
        {
            yield return (HumanBodyBone.LEFT_THUMB_METACARPAL + side, 0, "Metacarpal");
            yield return (HumanBodyBone.LEFT_THUMB_PROXIMAL + side, 0, "Proximal");
            yield return (HumanBodyBone.LEFT_THUMB_DISTAL + side, 0, "Distal");
            for (int f = 1; f < 5; f++)
            {
                // Each finger of four links takes eight slots: four parts, left and right.
                var first = HumanBodyBone.LEFT_INDEX_METACARPAL + (f - 1) * 8 + side;
                yield return (first, f, "Metacarpal");
                yield return (first + 2, f, "Proximal");
                yield return (first + 4, f, "Medial");
                yield return (first + 6, f, "Distal");
            }
        }
    }
}
