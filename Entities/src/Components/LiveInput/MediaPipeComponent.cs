/*
 * Holds one vision-tracking device's latest pose, hand and face landmarks for a skeletal
 * live-input component, and turns recorded per-frame tables into animation curves. Live data
 * arrives through MapStructToComponent, which copies a VisionInputFrame into the flat 79-slot
 * landmarks array and the 468-entry faceLandmarks array, rotating body, hand and three face points
 * a half turn about Y. The named Vector3 properties are views onto fixed slots of landmarks, so
 * reads and writes through them share one storage. AssignFrameData instead builds curves on a
 * TimeAction from labelled columns, resetting the face and eye arrays first. Calibration
 * references, solve flags and preview settings are persisted under MessagePack string keys, while
 * drawing and transform state is marked IgnoreMember.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;

using Entities.Components.Animation;

using Entities.Connection;

using Entities.Persistence;
using Entities.Physics;

using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

using MessagePack;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// MessagePackObject(false) means members are serialized under the explicit string keys in
    /// their Key attributes, so stored data depends on the key text, not the C# name. Members
    /// marked IgnoreMember are left out and keep their initial values after loading. The callback
    /// interface makes MessagePack call OnBeforeSerialize and OnAfterDeserialize around each pass.
    /// </summary>
    [MessagePackObject(false)]
    public class MediaPipeComponent : SkeletalLiveInputComponent, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Public constant, so the string that the animatableKey override returns is available
        /// without an instance.
        /// </summary>
        public const string ANIMATABLE_KEY = "MediaPipeKey";

        /// <summary>
        /// Number of contour points per eye; InitFaceLandmarks sizes both eye arrays to it, and
        /// AssignFrameData looks for LEX_/LEY_ and REX_/REY_ columns numbered 0 to 15.
        /// </summary>
        private const int EYE_CONTOUR_COUNT = 16;

        /// <summary>
        /// Always the ANIMATABLE_KEY constant, the same for every instance.
        /// </summary>
        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;
        /// <summary>
        /// The interpolation inserts the literal text, so a DeviceID of cam0 gives "Live MediaPipe
        /// Input:cam0".
        /// </summary>
        [IgnoreMember] public override string FriendlyName => $"Live {"MediaPipe"} Input:{DeviceID}";

        /// <summary>
        /// Static, so one setting is shared by every instance of this component.
        /// </summary>
        public static bool RECORD_FACE_LANDMARKS { get; set; } = false;

        /// <summary>
        /// Size of the face landmark set used by InitFaceLandmarks, AssignFrameData and
        /// DebugDrawFaceLandmarks; MapStructToComponent and OnDeserialize use the literal 468
        /// instead, so changing this value means keeping those in step.
        /// </summary>
        public static int MEDIAPIPE_FACE_LANDMARK_COUNT { get; private set; } = 468;
		
		/// <summary>
		/// Names for landmark slots 0 to 77, in the same order as the landmarks array and its named
		/// properties: 33 body points, 21 left-hand points from slot 33, 21 right-hand points from
		/// slot 54, then three face points at 75 to 77. Slot 78, global_hip, has no entry here.
		/// </summary>
		public static string[] MEDIAPIPE_LANDMARK_NAMES { get; private set; } = new string[]
		{
		"nose", "left_eye_inner", "left_eye", "left_eye_outer", "right_eye_inner", "right_eye",
		"right_eye_outer", "left_ear", "right_ear", "mouth_left", "mouth_right",
		"left_shoulder", "right_shoulder", "left_elbow", "right_elbow",
		"left_wrist", "right_wrist", "left_pinky", "right_pinky",
		"left_index", "right_index", "left_thumb", "right_thumb",
		"left_hip", "right_hip", "left_knee", "right_knee",
		"left_ankle", "right_ankle", "left_heel", "right_heel",
		"left_foot_index", "right_foot_index",
        
		"left_hand_wrist", "left_hand_thumb_CMC", "left_hand_thumb_MCP", "left_hand_thumb_IP",
		"left_hand_thumb_TIP",
		"left_hand_index_CMC", "left_hand_index_MCP", "left_hand_index_IP", "left_hand_index_TIP",
		"left_hand_middle_CMC", "left_hand_middle_MCP", "left_hand_middle_IP", "left_hand_middle_TIP",
		"left_hand_ring_CMC", "left_hand_ring_MCP", "left_hand_ring_IP", "left_hand_ring_TIP",
		"left_hand_pinky_CMC", "left_hand_pinky_MCP", "left_hand_pinky_IP", "left_hand_pinky_TIP",
        
		"right_hand_wrist", "right_hand_thumb_CMC", "right_hand_thumb_MCP", "right_hand_thumb_IP",
		"right_hand_thumb_TIP",
		"right_hand_index_CMC", "right_hand_index_MCP", "right_hand_index_IP", "right_hand_index_TIP",
		"right_hand_middle_CMC", "right_hand_middle_MCP", "right_hand_middle_IP", "right_hand_middle_TIP",
		"right_hand_ring_CMC", "right_hand_ring_MCP", "right_hand_ring_IP", "right_hand_ring_TIP",
		"right_hand_pinky_CMC", "right_hand_pinky_MCP", "right_hand_pinky_IP", "right_hand_pinky_TIP",
        
		"face_nose", "face_right_ear", "face_left_ear"
		};

        /// <summary>
        /// Not serialized, so it resets to false each time the component is loaded.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Debug Draw Locked", false, false)]
        public bool debugDrawLocked = false;

        /// <summary>
        /// The solve flags are stored under short keys such as solveBody rather than their field
        /// names; renaming a field is harmless, but changing a key leaves earlier saved values
        /// unread.
        /// </summary>
        [Key("solveBody")]
        [ExposedProperty("Solve Body", false, false)]
        public bool doSolveBody = true;

        [Key("solveLegs")]
        [ExposedProperty("Solve Legs", false, false)]
        public bool doSolveLegs = true;

        [Key("solveHands")]
        [ExposedProperty("Solve Hands", false, false)]
        public bool doSolveHands = true;

        /// <summary>
        /// Left and right fingers have separate switches, each defaulting to true like the other
        /// solve flags.
        /// </summary>
        [Key("solveLeftFingers")]
        [ExposedProperty("Solve Left Fingers", false, false)]
        public bool doSolveLeftFingers = true;

        [Key("solveRightFingers")]
        [ExposedProperty("Solve Right Fingers", false, false)]
        public bool doSolveRightFingers = true;

        [Key("solveFace")]
        [ExposedProperty("Solve Face", false, false)]
        public bool doSolveFace = true;

        #region Properties Data

        /// <summary>
        /// Set on every MapStructToComponent call from the frame's HasPose; while false, body slots
        /// 0 to 32 keep whatever the last body frame wrote. Not serialized, so it starts false
        /// after loading.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Received Body", false, false)]
        [AnimationTarget("receivedBody", true, false, false)]
        public bool receivedBody { get; private set; } = false;

        /// <summary>
        /// Mirrors HasLeftHand of the last frame; slots 33 to 53 are only overwritten while it is
        /// true.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Received Left Hand", false, false)]
        [AnimationTarget("receivedLeftHand", true, false, false)]
        public bool receivedLeftHand { get; private set; } = false;

        /// <summary>
        /// Mirrors HasRightHand of the last frame; slots 54 to 74 are only overwritten while it is
        /// true.
        /// </summary>
        [IgnoreMember]
		[ExposedProperty("Received Right Hand", false, false)]
        [AnimationTarget("receivedRightHand", true, false, false)]
        public bool receivedRightHand { get; private set; } = false;

        /// <summary>
        /// Mirrors HasFace; the faceLandmarks array and slots 75 to 77 only change while it is
        /// true.
        /// </summary>
        [IgnoreMember]
		[ExposedProperty("Received Face", false, false)]
        [AnimationTarget("receivedFace", true, false, false)]
        public bool receivedFace { get; private set; } = false;

        #endregion

        #region Body Data

        // If the MsgVector3 struct is used then the result is not as readable.
        // So use one struct here for each 3D point
        [Key("landmarks")] public Vector3[] landmarks = new Vector3[79];

        /// <summary>
        /// Each named point below reads and writes one fixed slot of landmarks and is not
        /// serialized itself; its value travels with the landmarks array. Slot order matches
        /// MEDIAPIPE_LANDMARK_NAMES.
        /// </summary>
        [ExposedProperty("nose", false, false)]
        [AnimationTarget("nose", true, false, false)]
        [IgnoreMember]
        public Vector3 nose
        {
            // Slot 0 is the first body point MapStructToComponent copies, already passed through
            // Rotate180.
            get => landmarks[0];
            set => landmarks[0] = value;
        }

        [ExposedProperty("left_eye_inner", false, false)]
        [AnimationTarget("left_eye_inner", true, false, false)]
        [IgnoreMember]
        public Vector3 left_eye_inner
        {
            get => landmarks[1];
            set => landmarks[1] = value;
        }

        [ExposedProperty("left_eye", false, false)]
        [AnimationTarget("left_eye", true, false, false)]
        [IgnoreMember]
        public Vector3 left_eye
        {
            get => landmarks[2];
            set => landmarks[2] = value;
        }

        [ExposedProperty("left_eye_outer", false, false)]
        [AnimationTarget("left_eye_outer", true, false, false)]
        [IgnoreMember]
        public Vector3 left_eye_outer
        {
            get => landmarks[3];
            set => landmarks[3] = value;
        }

        [ExposedProperty("right_eye_inner", false, false)]
        [AnimationTarget("right_eye_inner", true, false, false)]
        [IgnoreMember]
        public Vector3 right_eye_inner
        {
            get => landmarks[4];
            set => landmarks[4] = value;
        }

        [ExposedProperty("right_eye", false, false)]
        [AnimationTarget("right_eye", true, false, false)]
        [IgnoreMember]
        public Vector3 right_eye
        {
            get => landmarks[5];
            set => landmarks[5] = value;
        }

        [ExposedProperty("right_eye_outer", false, false)]
        [AnimationTarget("right_eye_outer", true, false, false)]
        [IgnoreMember]
        public Vector3 right_eye_outer
        {
            get => landmarks[6];
            set => landmarks[6] = value;
        }

        [ExposedProperty("left_ear", false, false)]
        [AnimationTarget("left_ear", true, false, false)]
        [IgnoreMember]
        public Vector3 left_ear
        {
            get => landmarks[7];
            set => landmarks[7] = value;
        }

        [ExposedProperty("right_ear", false, false)]
        [AnimationTarget("right_ear", true, false, false)]
        [IgnoreMember]
        public Vector3 right_ear
        {
            get => landmarks[8];
            set => landmarks[8] = value;
        }

        [ExposedProperty("mouth_left", false, false)]
        [AnimationTarget("mouth_left", true, false, false)]
        [IgnoreMember]
        public Vector3 mouth_left
        {
            get => landmarks[9];
            set => landmarks[9] = value;
        }

        [ExposedProperty("mouth_right", false, false)]
        [AnimationTarget("mouth_right", true, false, false)]
        [IgnoreMember]
        public Vector3 mouth_right
        {
            get => landmarks[10];
            set => landmarks[10] = value;
        }

        /// <summary>
        /// Shoulders, elbows and wrists in slots 11 to 16 feed GetLeftHandLength,
        /// GetRightHandLength and the arm lines of DrawSourceSkeleton.
        /// </summary>
        [ExposedProperty("left_shoulder", false, false)]
        [AnimationTarget("left_shoulder", true, false, false)]
        [IgnoreMember]
        public Vector3 left_shoulder
        {
            get => landmarks[11];
            set => landmarks[11] = value;
        }

        [ExposedProperty("right_shoulder", false, false)]
        [AnimationTarget("right_shoulder", true, false, false)]
        [IgnoreMember]
        public Vector3 right_shoulder
        {
            get => landmarks[12];
            set => landmarks[12] = value;
        }

        [ExposedProperty("left_elbow", false, false)]
        [AnimationTarget("left_elbow", true, false, false)]
        [IgnoreMember]
        public Vector3 left_elbow
        {
            get => landmarks[13];
            set => landmarks[13] = value;
        }

        [ExposedProperty("right_elbow", false, false)]
        [AnimationTarget("right_elbow", true, false, false)]
        [IgnoreMember]
        public Vector3 right_elbow
        {
            get => landmarks[14];
            set => landmarks[14] = value;
        }

        [ExposedProperty("left_wrist", false, false)]
        [AnimationTarget("left_wrist", true, false, false)]
        [IgnoreMember]
        public Vector3 left_wrist
        {
            get => landmarks[15];
            set => landmarks[15] = value;
        }

        [ExposedProperty("right_wrist", false, false)]
        [AnimationTarget("right_wrist", true, false, false)]
        [IgnoreMember]
        public Vector3 right_wrist
        {
            get => landmarks[16];
            set => landmarks[16] = value;
        }

        [ExposedProperty("left_pinky", false, false)]
        [AnimationTarget("left_pinky", true, false, false)]
        [IgnoreMember]
        public Vector3 left_pinky
        {
            get => landmarks[17];
            set => landmarks[17] = value;
        }

        [ExposedProperty("right_pinky", false, false)]
        [AnimationTarget("right_pinky", true, false, false)]
        [IgnoreMember]
        public Vector3 right_pinky
        {
            get => landmarks[18];
            set => landmarks[18] = value;
        }

        [ExposedProperty("left_index", false, false)]
        [AnimationTarget("left_index", true, false, false)]
        [IgnoreMember]
        public Vector3 left_index
        {
            get => landmarks[19];
            set => landmarks[19] = value;
        }

        [ExposedProperty("right_index", false, false)]
        [AnimationTarget("right_index", true, false, false)]
        [IgnoreMember]
        public Vector3 right_index
        {
            get => landmarks[20];
            set => landmarks[20] = value;
        }

        [ExposedProperty("left_thumb", false, false)]
        [AnimationTarget("left_thumb", true, false, false)]
        [IgnoreMember]
        public Vector3 left_thumb
        {
            get => landmarks[21];
            set => landmarks[21] = value;
        }

        [ExposedProperty("right_thumb", false, false)]
        [AnimationTarget("right_thumb", true, false, false)]
        [IgnoreMember]
        public Vector3 right_thumb
        {
            get => landmarks[22];
            set => landmarks[22] = value;
        }

        /// <summary>
        /// Hip, knee and heel slots feed the leg length helpers; the ankles are used only for the
        /// drawn lower legs and feet.
        /// </summary>
        [ExposedProperty("left_hip", false, false)]
        [AnimationTarget("left_hip", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hip
        {
            get => landmarks[23];
            set => landmarks[23] = value;
        }

        [ExposedProperty("right_hip", false, false)]
        [AnimationTarget("right_hip", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hip
        {
            get => landmarks[24];
            set => landmarks[24] = value;
        }

        [ExposedProperty("left_knee", false, false)]
        [AnimationTarget("left_knee", true, false, false)]
        [IgnoreMember]
        public Vector3 left_knee
        {
            get => landmarks[25];
            set => landmarks[25] = value;
        }

        [ExposedProperty("right_knee", false, false)]
        [AnimationTarget("right_knee", true, false, false)]
        [IgnoreMember]
        public Vector3 right_knee
        {
            get => landmarks[26];
            set => landmarks[26] = value;
        }

        [ExposedProperty("left_ankle", false, false)]
        [AnimationTarget("left_ankle", true, false, false)]
        [IgnoreMember]
        public Vector3 left_ankle
        {
            get => landmarks[27];
            set => landmarks[27] = value;
        }

        [ExposedProperty("right_ankle", false, false)]
        [AnimationTarget("right_ankle", true, false, false)]
        [IgnoreMember]
        public Vector3 right_ankle
        {
            get => landmarks[28];
            set => landmarks[28] = value;
        }

        [ExposedProperty("left_heel", false, false)]
        [AnimationTarget("left_heel", true, false, false)]
        [IgnoreMember]
        public Vector3 left_heel
        {
            get => landmarks[29];
            set => landmarks[29] = value;
        }

        [ExposedProperty("right_heel", false, false)]
        [AnimationTarget("right_heel", true, false, false)]
        [IgnoreMember]
        public Vector3 right_heel
        {
            get => landmarks[30];
            set => landmarks[30] = value;
        }

        /// <summary>
        /// Slots 31 and 32 are the last body points; MapStructToComponent copies exactly 33 body
        /// entries, indices 0 to 32.
        /// </summary>
        [ExposedProperty("left_foot_index", false, false)]
        [AnimationTarget("left_foot_index", true, false, false)]
        [IgnoreMember]
        public Vector3 left_foot_index
        {
            get => landmarks[31];
            set => landmarks[31] = value;
        }

        [ExposedProperty("right_foot_index", false, false)]
        [AnimationTarget("right_foot_index", true, false, false)]
        [IgnoreMember]
        public Vector3 right_foot_index
        {
            get => landmarks[32];
            set => landmarks[32] = value;
        }

        /// <summary>
        /// Left-hand block starts at slot 33: the wrist, then four points each for thumb, index,
        /// middle, ring and pinky, ending at slot 53. MapStructToComponent fills it from the
        /// frame's 21 left-hand positions at offset 33.
        /// </summary>
        [ExposedProperty("left_hand_wrist", false, false)]
        [AnimationTarget("left_hand_wrist", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_wrist
        {
            get => landmarks[33];
            set => landmarks[33] = value;
        }

        [ExposedProperty("left_hand_thumb_CMC", false, false)]
        [AnimationTarget("left_hand_thumb_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_thumb_CMC
        {
            get => landmarks[34];
            set => landmarks[34] = value;
        }

        [ExposedProperty("left_hand_thumb_MCP", false, false)]
        [AnimationTarget("left_hand_thumb_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_thumb_MCP
        {
            get => landmarks[35];
            set => landmarks[35] = value;
        }

        [ExposedProperty("left_hand_thumb_IP", false, false)]
        [AnimationTarget("left_hand_thumb_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_thumb_IP
        {
            get => landmarks[36];
            set => landmarks[36] = value;
        }

        [ExposedProperty("left_hand_thumb_TIP", false, false)]
        [AnimationTarget("left_hand_thumb_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_thumb_TIP
        {
            get => landmarks[37];
            set => landmarks[37] = value;
        }

        [ExposedProperty("left_hand_index_CMC", false, false)]
        [AnimationTarget("left_hand_index_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_index_CMC
        {
            get => landmarks[38];
            set => landmarks[38] = value;
        }

        [ExposedProperty("left_hand_index_MCP", false, false)]
        [AnimationTarget("left_hand_index_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_index_MCP
        {
            get => landmarks[39];
            set => landmarks[39] = value;
        }

        [ExposedProperty("left_hand_index_IP", false, false)]
        [AnimationTarget("left_hand_index_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_index_IP
        {
            get => landmarks[40];
            set => landmarks[40] = value;
        }

        [ExposedProperty("left_hand_index_TIP", false, false)]
        [AnimationTarget("left_hand_index_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_index_TIP
        {
            get => landmarks[41];
            set => landmarks[41] = value;
        }

        [ExposedProperty("left_hand_middle_CMC", false, false)]
        [AnimationTarget("left_hand_middle_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_middle_CMC
        {
            get => landmarks[42];
            set => landmarks[42] = value;
        }

        [ExposedProperty("left_hand_middle_MCP", false, false)]
        [AnimationTarget("left_hand_middle_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_middle_MCP
        {
            get => landmarks[43];
            set => landmarks[43] = value;
        }

        [ExposedProperty("left_hand_middle_IP", false, false)]
        [AnimationTarget("left_hand_middle_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_middle_IP
        {
            get => landmarks[44];
            set => landmarks[44] = value;
        }

        [ExposedProperty("left_hand_middle_TIP", false, false)]
        [AnimationTarget("left_hand_middle_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_middle_TIP
        {
            get => landmarks[45];
            set => landmarks[45] = value;
        }

        [ExposedProperty("left_hand_ring_CMC", false, false)]
        [AnimationTarget("left_hand_ring_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_ring_CMC
        {
            get => landmarks[46];
            set => landmarks[46] = value;
        }

        [ExposedProperty("left_hand_ring_MCP", false, false)]
        [AnimationTarget("left_hand_ring_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_ring_MCP
        {
            get => landmarks[47];
            set => landmarks[47] = value;
        }

        [ExposedProperty("left_hand_ring_IP", false, false)]
        [AnimationTarget("left_hand_ring_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_ring_IP
        {
            get => landmarks[48];
            set => landmarks[48] = value;
        }

        [ExposedProperty("left_hand_ring_TIP", false, false)]
        [AnimationTarget("left_hand_ring_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_ring_TIP
        {
            get => landmarks[49];
            set => landmarks[49] = value;
        }

        [ExposedProperty("left_hand_pinky_CMC", false, false)]
        [AnimationTarget("left_hand_pinky_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_pinky_CMC
        {
            get => landmarks[50];
            set => landmarks[50] = value;
        }

        [ExposedProperty("left_hand_pinky_MCP", false, false)]
        [AnimationTarget("left_hand_pinky_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_pinky_MCP
        {
            get => landmarks[51];
            set => landmarks[51] = value;
        }

        [ExposedProperty("left_hand_pinky_IP", false, false)]
        [AnimationTarget("left_hand_pinky_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_pinky_IP
        {
            get => landmarks[52];
            set => landmarks[52] = value;
        }

        [ExposedProperty("left_hand_pinky_TIP", false, false)]
        [AnimationTarget("left_hand_pinky_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 left_hand_pinky_TIP
        {
            get => landmarks[53];
            set => landmarks[53] = value;
        }

        /// <summary>
        /// Right-hand block, slots 54 to 74 in the same order as the left hand, filled at offset
        /// 54.
        /// </summary>
        [ExposedProperty("right_hand_wrist", false, false)]
        [AnimationTarget("right_hand_wrist", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_wrist
        {
            get => landmarks[54];
            set => landmarks[54] = value;
        }

        [ExposedProperty("right_hand_thumb_CMC", false, false)]
        [AnimationTarget("right_hand_thumb_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_thumb_CMC
        {
            get => landmarks[55];
            set => landmarks[55] = value;
        }

        [ExposedProperty("right_hand_thumb_MCP", false, false)]
        [AnimationTarget("right_hand_thumb_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_thumb_MCP
        {
            get => landmarks[56];
            set => landmarks[56] = value;
        }

        [ExposedProperty("right_hand_thumb_IP", false, false)]
        [AnimationTarget("right_hand_thumb_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_thumb_IP
        {
            get => landmarks[57];
            set => landmarks[57] = value;
        }

        [ExposedProperty("right_hand_thumb_TIP", false, false)]
        [AnimationTarget("right_hand_thumb_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_thumb_TIP
        {
            get => landmarks[58];
            set => landmarks[58] = value;
        }

        [ExposedProperty("right_hand_index_CMC", false, false)]
        [AnimationTarget("right_hand_index_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_index_CMC
        {
            get => landmarks[59];
            set => landmarks[59] = value;
        }

        [ExposedProperty("right_hand_index_MCP", false, false)]
        [AnimationTarget("right_hand_index_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_index_MCP
        {
            get => landmarks[60];
            set => landmarks[60] = value;
        }

        [ExposedProperty("right_hand_index_IP", false, false)]
        [AnimationTarget("right_hand_index_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_index_IP
        {
            get => landmarks[61];
            set => landmarks[61] = value;
        }

        [ExposedProperty("right_hand_index_TIP", false, false)]
        [AnimationTarget("right_hand_index_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_index_TIP
        {
            get => landmarks[62];
            set => landmarks[62] = value;
        }

        [ExposedProperty("right_hand_middle_CMC", false, false)]
        [AnimationTarget("right_hand_middle_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_middle_CMC
        {
            get => landmarks[63];
            set => landmarks[63] = value;
        }

        [ExposedProperty("right_hand_middle_MCP", false, false)]
        [AnimationTarget("right_hand_middle_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_middle_MCP
        {
            get => landmarks[64];
            set => landmarks[64] = value;
        }

        [ExposedProperty("right_hand_middle_IP", false, false)]
        [AnimationTarget("right_hand_middle_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_middle_IP
        {
            get => landmarks[65];
            set => landmarks[65] = value;
        }

        [ExposedProperty("right_hand_middle_TIP", false, false)]
        [AnimationTarget("right_hand_middle_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_middle_TIP
        {
            get => landmarks[66];
            set => landmarks[66] = value;
        }

        [ExposedProperty("right_hand_ring_CMC", false, false)]
        [AnimationTarget("right_hand_ring_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_ring_CMC
        {
            get => landmarks[67];
            set => landmarks[67] = value;
        }

        [ExposedProperty("right_hand_ring_MCP", false, false)]
        [AnimationTarget("right_hand_ring_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_ring_MCP
        {
            get => landmarks[68];
            set => landmarks[68] = value;
        }

        [ExposedProperty("right_hand_ring_IP", false, false)]
        [AnimationTarget("right_hand_ring_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_ring_IP
        {
            get => landmarks[69];
            set => landmarks[69] = value;
        }

        [ExposedProperty("right_hand_ring_TIP", false, false)]
        [AnimationTarget("right_hand_ring_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_ring_TIP
        {
            get => landmarks[70];
            set => landmarks[70] = value;
        }

        [ExposedProperty("right_hand_pinky_CMC", false, false)]
        [AnimationTarget("right_hand_pinky_CMC", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_pinky_CMC
        {
            get => landmarks[71];
            set => landmarks[71] = value;
        }

        [ExposedProperty("right_hand_pinky_MCP", false, false)]
        [AnimationTarget("right_hand_pinky_MCP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_pinky_MCP
        {
            get => landmarks[72];
            set => landmarks[72] = value;
        }
        
        [ExposedProperty("right_hand_pinky_IP", false, false)]
        [AnimationTarget("right_hand_pinky_IP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_pinky_IP
        {
            get => landmarks[73];
            set => landmarks[73] = value;
        }

        [ExposedProperty("right_hand_pinky_TIP", false, false)]
        [AnimationTarget("right_hand_pinky_TIP", true, false, false)]
        [IgnoreMember]
        public Vector3 right_hand_pinky_TIP
        {
            get => landmarks[74];
            set => landmarks[74] = value;
        }

        /// <summary>
        /// Slots 75 to 77 come from single entries of the frame's face positions rather than the
        /// body or hand arrays, and are only written when that face array has more than 356
        /// entries.
        /// </summary>
        [ExposedProperty("face_nose", false, false)]
        [AnimationTarget("face_nose", true, false, false)]
        [IgnoreMember]
        public Vector3 face_nose
        {
            get => landmarks[75];
            set => landmarks[75] = value;
        }

        [ExposedProperty("face_right_ear", false, false)]
        [AnimationTarget("face_right_ear", true, false, false)]
        [IgnoreMember]
        public Vector3 face_right_ear
        {
            get => landmarks[76];
            set => landmarks[76] = value;
        }

        [ExposedProperty("face_left_ear", false, false)]
        [AnimationTarget("face_left_ear", true, false, false)]
        [IgnoreMember]
        public Vector3 face_left_ear
        {
            get => landmarks[77];
            set => landmarks[77] = value;
        }

        /// <summary>
        /// Slot 78 is copied from the frame's HipPosition without Rotate180, unlike the body and
        /// hand slots, and only when HasHipPosition is set; otherwise it keeps its previous value.
        /// </summary>
        [ExposedProperty("global_hip", false, false)]
        [AnimationTarget("global_hip", true, false, false)]
        [IgnoreMember]
        public Vector3 global_hip
        {
            get => landmarks[78];
            set => landmarks[78] = value;
        }

        /// <summary>
        /// Copied from the frame unchanged, with no half-turn rotation like the positions get;
        /// stored under the headRotation key.
        /// </summary>
        [Key("headRotation")]
        [ExposedProperty("Head Rotation", false, false)]
        [AnimationTarget("headRotation", true, false, false)]
        public Quaternion headRotation { get; private set; }

        /// <summary>
        /// Two entries, serialized under foot_contacts; the contact properties below are set from
        /// the frame directly and are not serialized.
        /// </summary>
        [Key("foot_contacts")] public bool[] footContacts = new bool[2];

        /// <summary>
        /// Set from the frame's LeftFootContact on every MapStructToComponent call, whether or not
        /// a body was received; right_foot_contact works the same way.
        /// </summary>
        [ExposedProperty("left_foot_contact", false, false)]
        [AnimationTarget("left_foot_contact", true, false, true)]
        [IgnoreMember]
        public bool left_foot_contact { get; private set; } = false;

        [ExposedProperty("right_foot_contact", false, false)]
        [AnimationTarget("right_foot_contact", true, false, true)]
        [IgnoreMember]
        public bool right_foot_contact { get; private set; } = false;

        #endregion

        #region Face Data

        /// <summary>
        /// Each entry pairs a value with its own index, which the dynamic list target uses as its
        /// key field. Stays null until a face frame, AssignFrameData or InitFaceLandmarks allocates
        /// it; MapStructToComponent stores face positions here without Rotate180.
        /// </summary>
        [Key("faceLandmarks")]
        [ExposedPropertyList("FaceLandmarks", false, false, true, null)]
        [DynamicListAnimationTarget("faceLandmarks", "index", false, false)]
        public MsgVector3[] faceLandmarks;

        /// <summary>
        /// Sized to EYE_CONTOUR_COUNT by InitFaceLandmarks and given values only through curves
        /// AssignFrameData builds from LEX_i and LEY_i columns; rightEyeContour works the same with
        /// REX_i and REY_i.
        /// </summary>
        [Key("leftEyeContour")]
        [ExposedPropertyList("Left Eye Contour", false, false, true, null)]
        [DynamicListAnimationTarget("leftEyeContour", "index", false, false)]
        public MsgVector3[] leftEyeContour;

        [Key("rightEyeContour")]
        [ExposedPropertyList("Right Eye Contour", false, false, true, null)]
        [DynamicListAnimationTarget("rightEyeContour", "index", false, false)]
        public MsgVector3[] rightEyeContour;

        /// <summary>
        /// Keyed from the IX_468 and IY_468 columns with Z fixed at 0; rightIrisMiddle uses IX_473
        /// and IY_473. Both curves are created only when all four columns exist.
        /// </summary>
        [Key("leftIrisMiddle")]
        [ExposedProperty("Left Iris Middle", false, false)]
        [AnimationTarget("leftIrisMiddle", true, false, false)]
        public Vector3 leftIrisMiddle;

        [Key("rightIrisMiddle")]
        [ExposedProperty("Right Iris Middle", false, false)]
        [AnimationTarget("rightIrisMiddle", true, false, false)]
        public Vector3 rightIrisMiddle;

        #endregion

        #region Calibration & reference data

        /// <summary>
        /// Reference head points; ResetHeadCalibration and ResetAllCalibration set it back to null.
        /// </summary>
        [Key("refHeadPoints")] internal Vector3[] _refHeadPoints = null;

        /// <summary>
        /// Per-hand reference points, both cleared together by ResetHandsCalibration.
        /// </summary>
        [Key("refRightHandPoints")] internal Vector3[] _refRightHandPoints = null;
        [Key("refLeftHandPoints")] internal Vector3[] _refLeftHandPoints = null;

        /// <summary>
        /// Nullable finger lengths, so an unset reference stays distinct from a length of zero;
        /// ResetFingersCalibration sets all eight back to null.
        /// </summary>
        [Key("refLeftIndexLength")] internal float? _refLeftIndexLength = null;
        [Key("refLeftMiddleLength")] internal float? _refLeftMiddleLength = null;
        [Key("refLeftRingLength")] internal float? _refLeftRingLength = null;
        [Key("refLeftPinkyLength")] internal float? _refLeftPinkyLength = null;

        [Key("refRightIndexLength")] internal float? _refRightIndexLength = null;
        [Key("refRightMiddleLength")] internal float? _refRightMiddleLength = null;
        [Key("refRightRingLength")] internal float? _refRightRingLength = null;
        [Key("refRightPinkyLength")] internal float? _refRightPinkyLength = null;

        /// <summary>
        /// Finger spread references for the index and pinky of each hand, also nullable and
        /// serialized under their own keys.
        /// </summary>
        [Key("refLeftIndexFingerSpread")] internal float? _refLeftIndexFingerSpread = null;
        [Key("refLeftPinkyFingerSpread")] internal float? _refLeftPinkyFingerSpread = null;
        [Key("refRightIndexFingerSpread")] internal float? _refRightIndexFingerSpread = null;
        [Key("refRightPinkyFingerSpread")] internal float? _refRightPinkyFingerSpread = null;

        #endregion

        #region Recording & preview face mesh

        /// <summary>
        /// Serialized under faceBlendshapeLimits, a key that differs from the field name, so
        /// renaming that key would leave stored limits unread.
        /// </summary>
        [Key("faceBlendshapeLimits")]
        [ExposedProperty("Canonical Limits", false, false)]
        public CanonicalLimits canonicalLimits = new CanonicalLimits();

        /// <summary>
        /// Snapshots read by ExportFacialLandmarks, which iterates over them under
        /// _faceRecordingLock. Not serialized.
        /// </summary>
        [IgnoreMember]
        private readonly List<FaceLandmarksSnapshot> _faceRecording = new List<FaceLandmarksSnapshot>();

        /// <summary>
        /// Preview mesh offset and scale default to (0.2, 0.05, 0.1) and 0.7 and are saved with the
        /// component.
        /// </summary>
        [Key("previewOffset")]
        [ExposedProperty("Preview Mesh Offset", false, false)]
        public Vector3 facePreviewOffset = new Vector3(0.2f, 0.05f, 0.1f);

        [Key("previewScale")]
        [ExposedProperty("Preview Mesh Scale", false, false)]
        public float facePreviewScale = 0.7f;

        /// <summary>
        /// Neither this field nor the bounds below is serialized, so after loading they start at
        /// null and the default Bounds.
        /// </summary>
        [IgnoreMember] public int[] newtonFaceIndices = null;

        [IgnoreMember] public Bounds newtonFaceBounds = default(Bounds);
        #endregion

        /// <summary>
        /// Lock object for _faceRecording; readonly so every caller locks the same instance.
        /// </summary>
        [IgnoreMember] private readonly object _faceRecordingLock = new object();

        /// <summary>
        /// Starts as the identity matrix and is not serialized.
        /// </summary>
        [IgnoreMember] public Matrix4x4 offsetTM = Matrix4x4.Identity;

        /// <summary>
        /// The head's rigid transform fitted from the reference face points to the live ones.
        /// </summary>
        [IgnoreMember] public Matrix4x4 faceTM = Matrix4x4.Identity;

        /// <summary>
        /// Hand transforms, not serialized; as default Matrix4x4 values they start all zero rather
        /// than identity until assigned.
        /// </summary>
        [IgnoreMember] internal Matrix4x4 _leftHandTM, _rightHandTM;

        /// <summary>
        /// Both default to the unit Z axis and are not serialized.
        /// </summary>
        [IgnoreMember] public Vector3 lastLeftKneeDir = Vector3.UnitZ, lastRightKneeDir = Vector3.UnitZ;

        /// <summary>
        /// MessagePack builds instances through this constructor before filling keyed members, so
        /// ProductID is set here and then restored by OnAfterDeserialize if it ends up zero.
        /// </summary>
        [SerializationConstructor]
        public MediaPipeComponent()
        {
            ProductID = -118999881;
        }

        /// <summary>
        /// Same ProductID as the parameterless constructor, plus the given device ID stored as
        /// UserProductID.
        /// </summary>
        public MediaPipeComponent(string deviceID)
        {
            ProductID = -118999881;
            UserProductID = deviceID;
        }

        /// <summary>
        /// Nothing needs preparing before serialization; the method exists to satisfy the callback
        /// interface.
        /// </summary>
        public void OnBeforeSerialize() { }

        /// <summary>
        /// Runs after MessagePack has filled the instance; a ProductID of zero is replaced with the
        /// same constant the constructors set, and any other value is kept.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (ProductID == 0)
            {
                ProductID = -118999881;
            }
        }

        #region Calibration & FBIK limbs references

        /// <summary>
        /// Only the head references are cleared; hand and finger references stay as they are.
        /// </summary>
        public void ResetHeadCalibration()
        {
            _refHeadPoints = null;
        }

        public void ResetHandsCalibration()
        {
            _refRightHandPoints = null;
            _refLeftHandPoints = null;
        }

        /// <summary>
        /// Clears the eight stored finger lengths, left and right.
        /// </summary>
        public void ResetFingersCalibration()
        {
            _refLeftIndexLength = null;
            _refLeftMiddleLength = null;
            _refLeftRingLength = null;
            _refLeftPinkyLength = null;
            _refRightIndexLength = null;
            _refRightMiddleLength = null;
            _refRightRingLength = null;
            _refRightPinkyLength = null;
        }

        /// <summary>
        /// Calls the three reset methods in turn; their order does not matter because each clears
        /// separate fields.
        /// </summary>
        public void ResetAllCalibration()
        {
            ResetHeadCalibration();
            ResetHandsCalibration();
            ResetFingersCalibration();
        }

        #endregion

        #region Streaming data interface

        /// <summary>
        /// Copies one tracking frame into the component. The received flags, foot contacts and head
        /// rotation are replaced on every call; each landmark group is overwritten only when its
        /// flag is set, so a hand that drops out keeps its last positions. Body and hand points
        /// pass through Rotate180: a pose point (0.1, 1.2, 0.3) is stored as (-0.1, 1.2, -0.3).
        /// </summary>
        public void MapStructToComponent(VisionInputFrame frame)
        {
            receivedBody        = frame.HasPose;
            receivedLeftHand    = frame.HasLeftHand;
            receivedRightHand   = frame.HasRightHand;
            receivedFace        = frame.HasFace;

            left_foot_contact   = frame.LeftFootContact;
            right_foot_contact  = frame.RightFootContact;
            headRotation        = frame.HeadRotation;

            // Body landmarks
            if (receivedBody)
            {
                // The local array shadows the landmarks field, hence this.landmarks inside the
                // loop. Exactly 33 entries are read, so a pose array shorter than that throws
                // IndexOutOfRangeException.
                Vector3[] landmarks = frame.PosePositions;
                for (int i = 0; i < 33; i++) { this.landmarks[i] = Rotate180(landmarks[i]); }
            }
            if (receivedLeftHand)
            {
                Vector3[] lhLandmarks = frame.LeftHandPositions;
                // Hand entry i lands in slot 33 + i, so hand point 20 goes to slot 53; all 21
                // entries must be present.
                for (int i = 0; i < 21; i++) { landmarks[33 + i] = Rotate180(lhLandmarks[i]); }
            }
            if (receivedRightHand)
            {
                Vector3[] rhLandmarks = frame.RightHandPositions;
                // Slot 54 + i, so the last of the 21 right-hand points goes to slot 74.
                for (int i = 0; i < 21; i++) { landmarks[54 + i] = Rotate180(rhLandmarks[i]); }
            }
            // Face landmarks
            if(receivedFace) {
                Vector3[] faceLandmarks = frame.FacePositions;

                // Index 356 is the highest one read here, so this length check guards all three
                // lookups; a shorter face array skips these three points but still fills
                // faceLandmarks below.
                if (faceLandmarks.Length > 356)
                {
                    face_nose = Rotate180(faceLandmarks[4]);
                    face_right_ear = Rotate180(faceLandmarks[127]);
                    face_left_ear = Rotate180(faceLandmarks[356]);
                }
                // Allocated on first use and reused afterwards; its entries are replaced with new
                // MsgVector3 values each frame.
                if (this.faceLandmarks == null)
                {
                    this.faceLandmarks = new MsgVector3[468];
                }
                // Copies at most 468 points; with a 400-point frame, entries 400 to 467 keep their
                // older values. Positions are stored without Rotate180.
                for (int i = 0; i < 468 && i < faceLandmarks.Length; i++)
                {
                    this.faceLandmarks[i] = new MsgVector3
                    {
                        index = i,
                        value = faceLandmarks[i]
                    };
                }
            }
            // The hip position is handled independently of HasPose and is not rotated.
            if (frame.HasHipPosition)
            {
                global_hip = frame.HipPosition;
            }
        }


        /// <summary>
        /// Writes the recorded face snapshots as text: a header line with the first snapshot's
        /// frame count and frame rate, then one line per snapshot holding its frame index followed
        /// by X Y Z for each point, space separated. An empty recording writes no file. A snapshot
        /// at frame 3 with points (1,2,3) and (4,5,6) gives the line "3 1 2 3 4 5 6 ".
        /// </summary>
        public void ExportFacialLandmarks(string filename)
        {
            if (_faceRecording.Count == 0) return;

            StringBuilder fileBuilder = new StringBuilder();
            fileBuilder.AppendLine($"{_faceRecording[0].frameCount} {_faceRecording[0].frameRate}");
            lock (_faceRecordingLock)
            {
                foreach (FaceLandmarksSnapshot snapshot in _faceRecording)
                {
                    fileBuilder.Append($"{snapshot.frameIndex} ");
                    foreach (Vector3 p in snapshot.points)
                    {
                        fileBuilder.Append($"{p.X} {p.Y} {p.Z} ");
                    }
                    fileBuilder.AppendLine();
                }
                // The file is written while the lock is still held, and File.WriteAllText replaces
                // any existing file of that name.
                File.WriteAllText(filename, fileBuilder.ToString());
            }
       }

        #endregion

        #region Private functions for mapping raw values

        /// <summary>
        /// Negates X and Z, a half turn about the Y axis that leaves height unchanged; inlined
        /// because it runs for every body and hand point each frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Vector3 Rotate180(Vector3 v) => new Vector3(-v.X, v.Y, -v.Z);

        /// <summary>
        /// Range-checked access to a landmark slot; any index outside 0 to 78 throws
        /// ArgumentException rather than IndexOutOfRangeException.
        /// </summary>
        public Vector3 GetValueByIndex(int index)
        {
            if (index < 0 || index >= landmarks.Length)
                throw new System.ArgumentException($"Unknown value index '{index}'.");
            return landmarks[index];
        }

        /// <summary>
        /// Returns the stored face point's value with no range check; an index outside the array
        /// throws IndexOutOfRangeException, and a null faceLandmarks throws NullReferenceException.
        /// </summary>
        public Vector3 GetFaceValueByIndex(int index)
        {
            return faceLandmarks[index].value;
        }
        /// <summary>
        /// Sum of the thigh and shin segment lengths, measured hip to knee to heel rather than to
        /// the ankle. With hip (0,1,0), knee (0,0.5,0) and heel (0,0,0) the result is 0.5 + 0.5 =
        /// 1.
        /// </summary>
        public float GetLeftLegLength()
        {
            return (left_knee - left_hip).Length() + (left_heel - left_knee).Length();
        }

        /// <summary>
        /// Same hip, knee and heel measure for the right side.
        /// </summary>
        public float GetRightLegLength()
        {
            return (right_knee - right_hip).Length() + (right_heel - right_knee).Length();
        }

        /// <summary>
        /// Arm length as shoulder-to-elbow plus elbow-to-wrist; shoulder (0,0,0), elbow (0.3,0,0)
        /// and wrist (0.3,0.4,0) give 0.3 + 0.4 = 0.7.
        /// </summary>
        public float GetLeftHandLength()
        {
            return (left_elbow - left_shoulder).Length() + (left_wrist - left_elbow).Length();
        }

        public float GetRightHandLength()
        {
            return (right_elbow - right_shoulder).Length() + (right_wrist - right_elbow).Length();
        }

        /// <summary>
        /// Replaces the face array and both eye contour arrays with fresh entries whose index
        /// matches their position and whose value is the default zero vector, discarding any live
        /// values.
        /// </summary>
        private void InitFaceLandmarks()
        {
            faceLandmarks = new MsgVector3[MEDIAPIPE_FACE_LANDMARK_COUNT];
            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                faceLandmarks[i] = new MsgVector3
                {
                    index = i
                };
            }

            leftEyeContour = new MsgVector3[EYE_CONTOUR_COUNT];
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                leftEyeContour[i] = new MsgVector3
                {
                    index = i
                };
            }

            rightEyeContour = new MsgVector3[EYE_CONTOUR_COUNT];
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                rightEyeContour[i] = new MsgVector3
                {
                    index = i
                };
            }
        }

        /// <summary>
        /// Builds animation curves on the action from a recorded table: labels names the columns
        /// and each float[] in frameData is one row. Returns false with nothing changed if the
        /// frame or timestamp column is missing; otherwise resets the face arrays, adds curves for
        /// every face, eye contour and iris point whose columns are found, refreshes the action's
        /// time range, and returns true. Keys are placed at each row's frame value at frameRate.
        /// </summary>
        public bool AssignFrameData(TimeAction action, string referenceKey, string[] labels, List<float[]> frameData, TimeFrameRate frameRate)
        {
            AnimatableComponent animatableComponent = entity.GetComponentInChildren<AnimatableComponent>();

            // Both searches use exact, case-sensitive label matches.
            int frameIndex = System.Array.FindIndex(labels, (string e) => e == "frame");
            if (frameIndex < 0) return false;

            int timeIndex = System.Array.FindIndex(labels, (string e) => e == "timestamp");
            if (timeIndex < 0) return false;

            // Runs before any curve is added, so the arrays the curve paths point into exist with
            // entries indexed 0 to 467 and 0 to 15.
            InitFaceLandmarks();

            // Face points need X_i, Y_i and Z_i columns; the loop stops at the first i lacking any
            // of the three, so points after a gap are not imported even if their columns exist.
            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                string xName = $"X_{i}";
                string yName = $"Y_{i}";
                string zName = $"Z_{i}";

                int xIndex = System.Array.FindIndex(labels, (string e) => e == xName);
                int yIndex = System.Array.FindIndex(labels, (string e) => e == yName);
                int zIndex = System.Array.FindIndex(labels, (string e) => e == zName);

                if (xIndex < 0 || yIndex < 0 || zIndex < 0)
                {
                    break;
                }

                // Each curve targets one element's value inside faceLandmarks, with the element
                // index and ".&.value" appended to the array path.
                StringBuilder targetPath = AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(), nameof(faceLandmarks));
                // One Vector3 curve per landmark, registered under referenceKey before its keys
                // are added.
                IAnimationCurve curve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                action.AddFCurve(referenceKey, targetPath + $"{i}.&.value", curve);

                for (int j = 0; j < frameData.Count; ++j)
                {
                    // The frame column is truncated to int before becoming a time, so a frame
                    // value of 12.7 keys at frame 12.
                    TimeLong timestamp = new TimeLong((int)frameData[j][frameIndex], frameRate);
                    // Table values are scaled by 0.01 and X is negated: X=150, Y=-20, Z=5 becomes
                    // (-1.5, -0.2, 0.05).
                    var v = new Vector3(
                        -0.01f * frameData[j][xIndex],
                        0.01f * frameData[j][yIndex],
                        0.01f * frameData[j][zIndex]
                    );
                    curve.AddKey(timestamp, v);
                }
            }

            // Left eye contour points use LEX_i and LEY_i only; values are taken unscaled and
            // unflipped, with Z fixed at zero. The loop stops at the first missing pair.
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                string xName = $"LEX_{i}";
                string yName = $"LEY_{i}";

                int leftEyeXIndex = System.Array.FindIndex(labels, (string e) => e == xName);
                int leftEyeYIndex = System.Array.FindIndex(labels, (string e) => e == yName);

                if (leftEyeXIndex < 0 || leftEyeYIndex < 0)
                {
                    break;
                }

                StringBuilder targetPath = AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(), nameof(leftEyeContour));
                IAnimationCurve curve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                action.AddFCurve(referenceKey, targetPath + $"{i}.&.value", curve);

                float z = 0.0f;
                for (int j = 0; j < frameData.Count; ++j)
                {
                    TimeLong timestamp = new TimeLong((int)frameData[j][frameIndex], frameRate);
                    float x = (frameData[j][leftEyeXIndex]);
                    float y = (frameData[j][leftEyeYIndex]);

                    curve.AddKey(timestamp, new Vector3(x, y, z));
                }
            }

            // Same as the left eye loop, reading REX_i and REY_i into rightEyeContour.
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                string xName = $"REX_{i}";
                string yName = $"REY_{i}";

                int rightEyeXIndex = System.Array.FindIndex(labels, (string e) => e == xName);
                int rightEyeYIndex = System.Array.FindIndex(labels, (string e) => e == yName);

                if (rightEyeXIndex < 0 || rightEyeYIndex < 0)
                {
                    break;
                }

                StringBuilder targetPath = AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(), nameof(rightEyeContour));
                IAnimationCurve curve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                action.AddFCurve(referenceKey, targetPath + $"{i}.&.value", curve);

                float z = 0.0f;
                for (int j = 0; j < frameData.Count; ++j)
                {
                    TimeLong timestamp = new TimeLong((int)frameData[j][frameIndex], frameRate);
                    float x = (frameData[j][rightEyeXIndex]);
                    float y = (frameData[j][rightEyeYIndex]);

                    curve.AddKey(timestamp, new Vector3(x, y, z));
                }
            }

            {
                // The iris block needs all four of IX_468, IY_468, IX_473 and IY_473; if any is
                // missing, neither iris curve is created. xName and yName are reassigned only
                // after the first two lookups have run, since each FindIndex reads them when it is
                // called.
                string xName = $"IX_468";
                string yName = $"IY_468";

                int irisMiddleXIndex = System.Array.FindIndex(labels, (string e) => e == xName);
                int irisMiddleYIndex = System.Array.FindIndex(labels, (string e) => e == yName);

                xName = $"IX_473";
                yName = $"IY_473";

                int irisMiddleRightXIndex = System.Array.FindIndex(labels, (string e) => e == xName);
                int irisMiddleRightYIndex = System.Array.FindIndex(labels, (string e) => e == yName);

                if (irisMiddleXIndex >= 0 && irisMiddleYIndex >= 0 && irisMiddleRightXIndex >= 0 && irisMiddleRightYIndex >= 0)
                {
                    // Iris targets are plain fields, so their path comes from
                    // BuildPathForAnimationTarget rather than the array form used above.
                    string targetPath = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(GetType(), nameof(leftIrisMiddle));
                    IAnimationCurve curve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                    action.AddFCurve(referenceKey, targetPath, curve);

                    targetPath = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(GetType(), nameof(rightIrisMiddle));
                    IAnimationCurve curveRight = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                    action.AddFCurve(referenceKey, targetPath, curveRight);

                    float z = 0.0f;
                    for (int j = 0; j < frameData.Count; ++j)
                    {
                        // One pass over the rows keys both eyes at the same timestamp, with Z zero
                        // and no scaling.
                        TimeLong timestamp = new TimeLong((int)frameData[j][frameIndex], frameRate);
                        float x = frameData[j][irisMiddleXIndex];
                        float y = frameData[j][irisMiddleYIndex];

                        curve.AddKey(timestamp, new Vector3(x, y, z));

                        x = frameData[j][irisMiddleRightXIndex];
                        y = frameData[j][irisMiddleRightYIndex];

                        curveRight.AddKey(timestamp, new Vector3(x, y, z));
                    }
                }
            }

            // Called once after all curves are filled, so the action's time range covers the new
            // keys.
            action.curves.RequestTimeRangeUpdate();

            return true;
        }

        /// <summary>
        /// Draws the face points as small spheres fitted to the given bounds, which is the
        /// parameter and not the field of the same name. It finds the min and max of all 468
        /// points, centres them on their midpoint, scales by the ratio of the two bounds' size
        /// lengths, and places them at the target centre plus a fixed offset. Does nothing while
        /// faceLandmarks is null.
        /// </summary>
        public void DebugDrawFaceLandmarks(Bounds newtonFaceBounds)
        {
            if (faceLandmarks == null) return;

            // Bounds computation
            Vector3 min = faceLandmarks[0].value, max = faceLandmarks[0].value;
            // Starts at 1 because entry 0 seeded min and max; for points spanning X from -0.1 to
            // 0.1 the centre X comes out as 0.
            for (int i = 1; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                if (min.X > faceLandmarks[i].value.X) min.X = faceLandmarks[i].value.X;
                if (min.Y > faceLandmarks[i].value.Y) min.Y = faceLandmarks[i].value.Y;
                if (min.Z > faceLandmarks[i].value.Z) min.Z = faceLandmarks[i].value.Z;
                if (max.X < faceLandmarks[i].value.X) max.X = faceLandmarks[i].value.X;
                if (max.Y < faceLandmarks[i].value.Y) max.Y = faceLandmarks[i].value.Y;
                if (max.Z < faceLandmarks[i].value.Z) max.Z = faceLandmarks[i].value.Z;
            }
            // With min (0,0,0) and max (2,4,6) the centre is (1,2,3).
            Vector3 c = min + 0.5f * (max - min);
            var sourceBounds = new Bounds(c, 0.5f * (max - min));
            // The scale compares diagonal lengths, so one factor applies to all three axes and the
            // face keeps its proportions.
            float scale = newtonFaceBounds.Size.Length() / sourceBounds.Size.Length();

            // Fixed shift applied after scaling, in the target space.
            Vector3 offset = new Vector3(-0.2f, -0.025f, 0.0f);

            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                // Each point is moved relative to the source centre, scaled, then placed at the
                // target centre plus the offset.
                Vector3 p = faceLandmarks[i].value - c;
                p.X = scale * p.X; p.Y = scale * p.Y; p.Z = scale * p.Z;
                p = p + newtonFaceBounds.Center + offset;
                EntitiesGizmo.DrawSphere("landmark", p, 0.0025f);
            }
        }

        /// <summary>
        /// Draws the body landmarks as named gizmo lines, each endpoint shifted by the same offset
        /// so the skeleton can be shown away from the tracked positions. Only body slots are used;
        /// hand, face and global hip slots are not drawn.
        /// </summary>
        public void DrawSourceSkeleton(Vector3 offset)
        {
            EntitiesGizmo.DrawLine("hips", offset + left_hip, offset + right_hip);
            EntitiesGizmo.DrawLine("shoulders", offset + left_shoulder, offset + right_shoulder);
            EntitiesGizmo.DrawLine("leftUpperArm", offset + left_shoulder, offset + left_elbow);
            EntitiesGizmo.DrawLine("leftLowerArm", offset + left_elbow, offset + left_wrist);
            EntitiesGizmo.DrawLine("rightUpperArm", offset + right_shoulder, offset + right_elbow);
            EntitiesGizmo.DrawLine("rightLowerArm", offset + right_elbow, offset + right_wrist);
			
			// Thumb, index and pinky lines run from the body wrist to the body-level finger
			// points, not to the detailed hand slots.
			EntitiesGizmo.DrawLine("rightThumb", offset + right_wrist, offset + right_thumb);
            EntitiesGizmo.DrawLine("rightIndex", offset + right_wrist, offset + right_index);
            EntitiesGizmo.DrawLine("rightPinky", offset + right_wrist, offset + right_pinky);

            EntitiesGizmo.DrawLine("leftThumb", offset + left_wrist, offset + left_thumb);
            EntitiesGizmo.DrawLine("leftIndex", offset + left_wrist, offset + left_index);
            EntitiesGizmo.DrawLine("leftPinky", offset + left_wrist, offset + left_pinky);

            EntitiesGizmo.DrawLine("leftUpperLeg", offset + left_hip, offset + left_knee);
            EntitiesGizmo.DrawLine("leftLowerLeg", offset + left_knee, offset + left_ankle);
            EntitiesGizmo.DrawLine("rightUpperLeg", offset + right_hip, offset + right_knee);
            EntitiesGizmo.DrawLine("rightLowerLeg", offset + right_knee, offset + right_ankle);

            // Feet go from ankle to heel and then from heel to foot index.
            EntitiesGizmo.DrawLine("rightFoot", offset + right_ankle, offset + right_heel);
            EntitiesGizmo.DrawLine("leftFoot", offset + left_ankle, offset + left_heel);
            EntitiesGizmo.DrawLine("rightToe", offset + right_heel, offset + right_foot_index);
            EntitiesGizmo.DrawLine("leftToe", offset + left_heel, offset + left_foot_index);

            // Spine and head lines start from midpoints: Lerp at 0.5 of hips (0,1,0) and (0.2,1,0)
            // gives (0.1,1,0).
            var hips = Vector3.Lerp(left_hip, right_hip, 0.5f);
            var shoulders = Vector3.Lerp(left_shoulder, right_shoulder, 0.5f);
            EntitiesGizmo.DrawLine("spine", offset + hips, offset + shoulders);
            EntitiesGizmo.DrawLine("head", offset + shoulders, offset + nose);
            EntitiesGizmo.DrawLine("head2", offset + shoulders, offset + left_eye);
            EntitiesGizmo.DrawLine("head3", offset + shoulders, offset + right_eye);
        }

        #endregion

        /// <summary>
        /// When deserialized data brought a face array, it is replaced by a fresh 468-entry array
        /// whose entries carry only their index, so values restart at zero; a null array stays
        /// null.
        /// </summary>
        public override void OnDeserialize()
        {
            if (this.faceLandmarks != null)
            {
                this.faceLandmarks = new MsgVector3[468];
                for (int i = 0; i < 468; i++)
                {
                    this.faceLandmarks[i] = new MsgVector3
                    {
                        index = i,
                    };
                }
            }
        }
    }
}
