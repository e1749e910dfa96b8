using System;
using System.Collections.Generic;

namespace EntityTypes.hypFaceAPP
{
    /// <summary>
    /// The 52 face capture blendshapes in the order every weight array uses (FaceFrame.shapeValues,
    /// the face capture component): index i of the array is the weight of shape i.
    /// </summary>
    public static class FaceShapesDefinitions
    {
        public enum Blendshapes
        {
            EyeClosedL, EyeLookDownL, EyeLookInL, EyeLookOutL, EyeLookUpL, EyeSquintL, EyeWideL,
            EyeClosedR, EyeLookDownR, EyeLookInR, EyeLookOutR, EyeLookUpR, EyeSquintR, EyeWideR,
            JawForward, JawLeft, JawRight, JawOpen,
            MouthClose, MouthFunnel, MouthPucker, MouthLeft, MouthRight,
            MouthCornerPullL, MouthCornerPullR, MouthFrownL, MouthFrownR, MouthDimpleL, MouthDimpleR, MouthStretchL, MouthStretchR,
            MouthRollLower, MouthRollUpper, MouthShrugLower, MouthShrugUpper, MouthPressL, MouthPressR,
            MouthLowerDownL, MouthLowerDownR, MouthRollUpperL, MouthRollUpperR,
            BrowDownL, BrowDownR, BrowInnerUp, BrowOuterUpL, BrowOuterUpR,
            CheekPuff, CheekSquashL, CheekSquashR, NoseWrinkleL, NoseWrinkleR,
            TongueOut,
        }

        /// <summary>
        /// Channel names as the capture apps and face meshes carry them, by index.
        /// </summary>
        private static readonly string[] s_names =
        {
            "eyeBlinkLeft", "eyeLookDownLeft", "eyeLookInLeft", "eyeLookOutLeft", "eyeLookUpLeft", "eyeSquintLeft", "eyeWideLeft",
            "eyeBlinkRight", "eyeLookDownRight", "eyeLookInRight", "eyeLookOutRight", "eyeLookUpRight", "eyeSquintRight", "eyeWideRight",
            "jawForward", "jawLeft", "jawRight", "jawOpen",
            "mouthClose", "mouthFunnel", "mouthPucker", "mouthLeft", "mouthRight",
            "mouthSmileLeft", "mouthSmileRight", "mouthFrownLeft", "mouthFrownRight", "mouthDimpleLeft", "mouthDimpleRight", "mouthStretchLeft", "mouthStretchRight",
            "mouthRollLower", "mouthRollUpper", "mouthShrugLower", "mouthShrugUpper", "mouthPressLeft", "mouthPressRight",
            "mouthLowerDownLeft", "mouthLowerDownRight", "mouthUpperUpLeft", "mouthUpperUpRight",
            "browDownLeft", "browDownRight", "browInnerUp", "browOuterUpLeft", "browOuterUpRight",
            "cheekPuff", "cheekSquintLeft", "cheekSquintRight", "noseSneerLeft", "noseSneerRight",
            "tongueOut",
        };

        public const int Count = 52;

        /// <summary>
        /// Built once, so a lookup does not search the name list; case is ignored, and the enum
        /// names are accepted as well.
        /// </summary>
        private static readonly Dictionary<string, int> s_indices = BuildIndices();

        private static Dictionary<string, int> BuildIndices()
        {
            var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < s_names.Length; i++)
            {
                indices[s_names[i]] = i;
                indices.TryAdd(((Blendshapes)i).ToString(), i);
            }
            return indices;
        }

        /// <summary>
        /// Index of the named shape, -1 for an unknown or missing name.
        /// </summary>
        public static int GetIndex(string name) => name != null && s_indices.TryGetValue(name, out int index) ? index : -1;

        public static string GetName(int index) => index >= 0 && index < s_names.Length ? s_names[index] : null;

        public static bool IsEyeGroup(int index) => index >= (int)Blendshapes.EyeClosedL && index <= (int)Blendshapes.EyeWideR;

        public static bool IsBrowLoweringGroup(int index) => index >= (int)Blendshapes.BrowDownL && index <= (int)Blendshapes.BrowOuterUpR;

        public static bool IsJawGroup(int index) => index >= (int)Blendshapes.JawForward && index <= (int)Blendshapes.JawOpen;

        /// <summary>
        /// Shapes that open, close or push the lips up and down.
        /// </summary>
        public static bool IsMouthGroupVertical(int index) =>
            (index >= (int)Blendshapes.MouthClose && index <= (int)Blendshapes.MouthPucker) ||
            (index >= (int)Blendshapes.MouthRollLower && index <= (int)Blendshapes.MouthRollUpperR);

        /// <summary>
        /// Shapes that move the mouth or its corners sideways.
        /// </summary>
        public static bool IsMouthGroupSideways(int index) => index >= (int)Blendshapes.MouthLeft && index <= (int)Blendshapes.MouthStretchR;
    }
}
