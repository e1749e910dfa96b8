/*
 * Holds one live body-tracking input as a serializable component: a flat 79-slot array of 3D
 * landmark positions, a head rotation, per-part received flags, foot contact flags and an optional
 * list of dense face points. Each incoming VisionInputFrame goes through MapStructToComponent,
 * which copies the flags, mirrors each pose, hand and face-anchor point through Rotate180, and
 * writes them into fixed index ranges of landmarks. The many named Vector3 properties are views
 * onto those same slots, so the array is the store that serialization carries and the names expose
 * to animation. The MessagePack callback and OnDeserialize restore the product identifier and
 * rebuild the face list after a payload is read.
 */
using MessagePack;
using System;
using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Connection;

namespace Entities.Components.LiveInput;

/// <summary>
/// Members are serialized under the string keys in their Key attributes, and members marked
/// IgnoreMember are left out, so the payload holds the landmarks array, face list, head rotation,
/// foot_contacts and solve switches rather than the per-point properties.
/// </summary>
[MessagePackObject(false)]
public class VisionInputComponent : SkeletalLiveInputComponent, IMessagePackSerializationCallbackReceiver
{
    /// <summary>
    /// The value animatableKey reports for every instance of this type.
    /// </summary>
    public const string ANIMATABLE_KEY = "VisionInputKey";

    /// <summary>
    /// Sets the length of the dense face list and caps how many frame face points are copied into
    /// it: with 468, a frame carrying 500 points copies the first 468, and one carrying 400 copies
    /// all 400.
    /// </summary>
    public static int FACE_LANDMARK_COUNT { get; private set; } = 468;

    /// <summary>
    /// Flattened joint positions: pose (33) + left hand (21) + right hand (21) + face (3) + global hip (1) = 79
    /// </summary>
    [Key("landmarks")] // This serializes its members
    public Vector3[] landmarks = new Vector3[78+1];

    [IgnoreMember]
    public override string animatableKey => ANIMATABLE_KEY;
    
    /// <summary>
    /// Built on each read from DeviceID, so it follows whatever DeviceID currently returns.
    /// </summary>
    [IgnoreMember]
    public override string FriendlyName => "Live Vision Input:" + DeviceID;

    /// <summary>
    /// Copied from every frame as given, without the Rotate180 mirroring applied to landmark
    /// positions; within this class only MapStructToComponent assigns it.
    /// </summary>
    [Key("headRotation")]
    [ExposedProperty("Head Rotation")]
    [AnimationTarget("headRotation", true)]
    public Quaternion headRotation { get; private set; }

    #region Control Booleans

    /// <summary>
    /// The solve switches are serialized and exposed for editing, but MapStructToComponent does not
    /// read them; it decides which blocks to copy from the frame's own Has flags.
    /// </summary>
    [Key("solveBody")] [ExposedProperty("Solve Body")]
    public bool doSolveBody = true;

    [Key("solveLegs")] [ExposedProperty("Solve Legs")]
    public bool doSolveLegs = true;

    [Key("solveHands")] [ExposedProperty("Solve Hands")]
    public bool doSolveHands = true;

    [Key("solveLeftFingers")] [ExposedProperty("Solve Left Fingers")]
    public bool doSolveLeftFingers = true;

    [Key("solveRightFingers")] [ExposedProperty("Solve Right Fingers")]
    public bool doSolveRightFingers = true;

    [Key("solveFace")] [ExposedProperty("Solve Face")]
    public bool doSolveFace = true;

    /// <summary>
    /// These four mirror the frame's Has flags each time MapStructToComponent runs; being
    /// IgnoreMember, a freshly deserialized instance reports false for all of them until its first
    /// frame is mapped.
    /// </summary>
    [IgnoreMember] [ExposedProperty("Received Body")] [AnimationTarget("receivedBody", true)] public bool receivedBody { get; private set; } = false;
    [IgnoreMember] [ExposedProperty("Received Left Hand")] [AnimationTarget("receivedLeftHand", true)] public bool receivedLeftHand { get; private set; } = false; 
    [IgnoreMember] [ExposedProperty("Received Right Hand")] [AnimationTarget("receivedRightHand", true)] public bool receivedRightHand { get; private set; } = false;
    [IgnoreMember] [ExposedProperty("Received Face")] [AnimationTarget("receivedFace", true)] public bool receivedFace { get; private set; } = false;

    #endregion
    /// <summary>
    /// Serialized two-entry contact array; MapStructToComponent updates the two contact properties
    /// below, which are not serialized, and does not write this array.
    /// </summary>
    [Key("foot_contacts" )] public bool[] footContacts = new bool[2];
    
    /// <summary>
    /// Overwritten from the frame on every mapping call, with no Has flag guarding it.
    /// </summary>
    [IgnoreMember] [ExposedProperty("left_foot_contact")] [AnimationTarget("left_foot_contact", true, false, true)] public bool left_foot_contact { get; private set; } = false;
    [IgnoreMember] [ExposedProperty("right_foot_contact")] [AnimationTarget("right_foot_contact", true, false, true)] public bool right_foot_contact { get; private set; } = false;

    #region Pose Accessing Properties
    // Pose Landmarks

    [IgnoreMember] [ExposedProperty("nose")] [AnimationTarget("nose", true)] public Vector3 nose { get => landmarks[0]; set => landmarks[0] = value;}
    /// <summary>
    /// Each named view reads and writes one fixed slot of landmarks; slots 0 to 32 form the pose
    /// block filled from PosePositions. The slot order here has to stay in step with LANDMARK_NAMES
    /// and with the offsets MapStructToComponent uses.
    /// </summary>
    [IgnoreMember] [ExposedProperty("left_eye_inner")] [AnimationTarget("left_eye_inner", true)] public Vector3 left_eye_inner { get => landmarks[1]; set => landmarks[1] = value;}
    [IgnoreMember] [ExposedProperty("left_eye")] [AnimationTarget("left_eye", true)] public Vector3 left_eye { get => landmarks[2]; set => landmarks[2] = value;}
    [IgnoreMember] [ExposedProperty("left_eye_outer")] [AnimationTarget("left_eye_outer", true)] public Vector3 left_eye_outer { get => landmarks[3]; set => landmarks[3] = value;}
    [IgnoreMember] [ExposedProperty("right_eye_inner")] [AnimationTarget("right_eye_inner", true)] public Vector3 right_eye_inner { get => landmarks[4]; set => landmarks[4] = value;}
    [IgnoreMember] [ExposedProperty("right_eye")] [AnimationTarget("right_eye", true)] public Vector3 right_eye { get => landmarks[5]; set => landmarks[5] = value;}
    [IgnoreMember] [ExposedProperty("right_eye_outer")] [AnimationTarget("right_eye_outer", true)] public Vector3 right_eye_outer { get => landmarks[6]; set => landmarks[6] = value;}
    [IgnoreMember] [ExposedProperty("left_ear")] [AnimationTarget("left_ear", true)] public Vector3 left_ear { get => landmarks[7]; set => landmarks[7] = value;}
    [IgnoreMember] [ExposedProperty("right_ear")] [AnimationTarget("right_ear", true)] public Vector3 right_ear { get => landmarks[8]; set => landmarks[8] = value;}
    [IgnoreMember] [ExposedProperty("mouth_left")] [AnimationTarget("mouth_left", true)] public Vector3 mouth_left { get => landmarks[9]; set => landmarks[9] = value;}
    [IgnoreMember] [ExposedProperty("mouth_right")] [AnimationTarget("mouth_right", true)] public Vector3 mouth_right { get => landmarks[10]; set => landmarks[10] = value;}
    [IgnoreMember] [ExposedProperty("left_shoulder")] [AnimationTarget("left_shoulder", true)] public Vector3 left_shoulder { get => landmarks[11]; set => landmarks[11] = value;}
    [IgnoreMember] [ExposedProperty("right_shoulder")] [AnimationTarget("right_shoulder", true)] public Vector3 right_shoulder { get => landmarks[12]; set => landmarks[12] = value;}
    [IgnoreMember] [ExposedProperty("left_elbow")] [AnimationTarget("left_elbow", true)] public Vector3 left_elbow { get => landmarks[13]; set => landmarks[13] = value;}
    [IgnoreMember] [ExposedProperty("right_elbow")] [AnimationTarget("right_elbow", true)] public Vector3 right_elbow { get => landmarks[14]; set => landmarks[14] = value;}
    [IgnoreMember] [ExposedProperty("left_wrist")] [AnimationTarget("left_wrist", true)] public Vector3 left_wrist { get => landmarks[15]; set => landmarks[15] = value;}
    [IgnoreMember] [ExposedProperty("right_wrist")] [AnimationTarget("right_wrist", true)] public Vector3 right_wrist { get => landmarks[16]; set => landmarks[16] = value;}
    [IgnoreMember] [ExposedProperty("left_pinky")] [AnimationTarget("left_pinky", true)] public Vector3 left_pinky { get => landmarks[17]; set => landmarks[17] = value;}
    [IgnoreMember] [ExposedProperty("right_pinky")] [AnimationTarget("right_pinky", true)] public Vector3 right_pinky { get => landmarks[18]; set => landmarks[18] = value;}
    [IgnoreMember] [ExposedProperty("left_index")] [AnimationTarget("left_index", true)] public Vector3 left_index { get => landmarks[19]; set => landmarks[19] = value;}
    [IgnoreMember] [ExposedProperty("right_index")] [AnimationTarget("right_index", true)] public Vector3 right_index { get => landmarks[20]; set => landmarks[20] = value;}
    [IgnoreMember] [ExposedProperty("left_thumb")] [AnimationTarget("left_thumb", true)] public Vector3 left_thumb { get => landmarks[21]; set => landmarks[21] = value;}
    [IgnoreMember] [ExposedProperty("right_thumb")] [AnimationTarget("right_thumb", true)] public Vector3 right_thumb { get => landmarks[22]; set => landmarks[22] = value;}
    [IgnoreMember] [ExposedProperty("left_hip")] [AnimationTarget("left_hip", true)] public Vector3 left_hip { get => landmarks[23]; set => landmarks[23] = value;}
    [IgnoreMember] [ExposedProperty("right_hip")] [AnimationTarget("right_hip", true)] public Vector3 right_hip { get => landmarks[24]; set => landmarks[24] = value;}
    [IgnoreMember] [ExposedProperty("left_knee")] [AnimationTarget("left_knee", true)] public Vector3 left_knee { get => landmarks[25]; set => landmarks[25] = value;}
    [IgnoreMember] [ExposedProperty("right_knee")] [AnimationTarget("right_knee", true)] public Vector3 right_knee { get => landmarks[26]; set => landmarks[26] = value;}
    [IgnoreMember] [ExposedProperty("left_ankle")] [AnimationTarget("left_ankle", true)] public Vector3 left_ankle { get => landmarks[27]; set => landmarks[27] = value;}
    [IgnoreMember] [ExposedProperty("right_ankle")] [AnimationTarget("right_ankle", true)] public Vector3 right_ankle { get => landmarks[28]; set => landmarks[28] = value;}
    [IgnoreMember] [ExposedProperty("left_heel")] [AnimationTarget("left_heel", true)] public Vector3 left_heel { get => landmarks[29]; set => landmarks[29] = value;}
    [IgnoreMember] [ExposedProperty("right_heel")] [AnimationTarget("right_heel", true)] public Vector3 right_heel { get => landmarks[30]; set => landmarks[30] = value;}
    [IgnoreMember] [ExposedProperty("left_foot_index")] [AnimationTarget("left_foot_index", true)] public Vector3 left_foot_index { get => landmarks[31]; set => landmarks[31] = value;}
    [IgnoreMember] [ExposedProperty("right_foot_index")] [AnimationTarget("right_foot_index", true)] public Vector3 right_foot_index { get => landmarks[32]; set => landmarks[32] = value;}

    /// <summary>
    /// Left hand block, slots 33 to 53: the wrist, then CMC, MCP, IP and TIP for thumb, index,
    /// middle, ring and pinky. MapStructToComponent fills it at offset 33, so frame point 5 of the
    /// left hand lands in slot 38, left_hand_index_CMC.
    /// </summary>
    [IgnoreMember] [ExposedProperty("left_hand_wrist")] [AnimationTarget("left_hand_wrist", true)] public Vector3 left_hand_wrist { get => landmarks[33]; set => landmarks[33] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_thumb_CMC")] [AnimationTarget("left_hand_thumb_CMC", true)] public Vector3 left_hand_thumb_CMC { get => landmarks[34]; set => landmarks[34] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_thumb_MCP")] [AnimationTarget("left_hand_thumb_MCP", true)] public Vector3 left_hand_thumb_MCP { get => landmarks[35]; set => landmarks[35] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_thumb_IP")] [AnimationTarget("left_hand_thumb_IP", true)] public Vector3 left_hand_thumb_IP { get => landmarks[36]; set => landmarks[36] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_thumb_TIP")] [AnimationTarget("left_hand_thumb_TIP", true)] public Vector3 left_hand_thumb_TIP { get => landmarks[37]; set => landmarks[37] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_index_CMC")] [AnimationTarget("left_hand_index_CMC", true)] public Vector3 left_hand_index_CMC { get => landmarks[38]; set => landmarks[38] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_index_MCP")] [AnimationTarget("left_hand_index_MCP", true)] public Vector3 left_hand_index_MCP { get => landmarks[39]; set => landmarks[39] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_index_IP")] [AnimationTarget("left_hand_index_IP", true)] public Vector3 left_hand_index_IP { get => landmarks[40]; set => landmarks[40] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_index_TIP")] [AnimationTarget("left_hand_index_TIP", true)] public Vector3 left_hand_index_TIP { get => landmarks[41]; set => landmarks[41] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_middle_CMC")] [AnimationTarget("left_hand_middle_CMC", true)] public Vector3 left_hand_middle_CMC { get => landmarks[42]; set => landmarks[42] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_middle_MCP")] [AnimationTarget("left_hand_middle_MCP", true)] public Vector3 left_hand_middle_MCP { get => landmarks[43]; set => landmarks[43] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_middle_IP")] [AnimationTarget("left_hand_middle_IP", true)] public Vector3 left_hand_middle_IP { get => landmarks[44]; set => landmarks[44] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_middle_TIP")] [AnimationTarget("left_hand_middle_TIP", true)] public Vector3 left_hand_middle_TIP { get => landmarks[45]; set => landmarks[45] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_ring_CMC")] [AnimationTarget("left_hand_ring_CMC", true)] public Vector3 left_hand_ring_CMC { get => landmarks[46]; set => landmarks[46] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_ring_MCP")] [AnimationTarget("left_hand_ring_MCP", true)] public Vector3 left_hand_ring_MCP { get => landmarks[47]; set => landmarks[47] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_ring_IP")] [AnimationTarget("left_hand_ring_IP", true)] public Vector3 left_hand_ring_IP { get => landmarks[48]; set => landmarks[48] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_ring_TIP")] [AnimationTarget("left_hand_ring_TIP", true)] public Vector3 left_hand_ring_TIP { get => landmarks[49]; set => landmarks[49] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_pinky_CMC")] [AnimationTarget("left_hand_pinky_CMC", true)] public Vector3 left_hand_pinky_CMC { get => landmarks[50]; set => landmarks[50] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_pinky_MCP")] [AnimationTarget("left_hand_pinky_MCP", true)] public Vector3 left_hand_pinky_MCP { get => landmarks[51]; set => landmarks[51] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_pinky_IP")] [AnimationTarget("left_hand_pinky_IP", true)] public Vector3 left_hand_pinky_IP { get => landmarks[52]; set => landmarks[52] = value;}
    [IgnoreMember] [ExposedProperty("left_hand_pinky_TIP")] [AnimationTarget("left_hand_pinky_TIP", true)] public Vector3 left_hand_pinky_TIP { get => landmarks[53]; set => landmarks[53] = value;}

    /// <summary>
    /// Right hand block, slots 54 to 74, in the same order as the left hand at offset 54; frame
    /// point 20 lands in slot 74, right_hand_pinky_TIP.
    /// </summary>
    [IgnoreMember] [ExposedProperty("right_hand_wrist")] [AnimationTarget("right_hand_wrist", true)] public Vector3 right_hand_wrist { get => landmarks[54]; set => landmarks[54] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_thumb_CMC")] [AnimationTarget("right_hand_thumb_CMC", true)] public Vector3 right_hand_thumb_CMC { get => landmarks[55]; set => landmarks[55] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_thumb_MCP")] [AnimationTarget("right_hand_thumb_MCP", true)] public Vector3 right_hand_thumb_MCP { get => landmarks[56]; set => landmarks[56] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_thumb_IP")] [AnimationTarget("right_hand_thumb_IP", true)] public Vector3 right_hand_thumb_IP { get => landmarks[57]; set => landmarks[57] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_thumb_TIP")] [AnimationTarget("right_hand_thumb_TIP", true)] public Vector3 right_hand_thumb_TIP { get => landmarks[58]; set => landmarks[58] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_index_CMC")] [AnimationTarget("right_hand_index_CMC", true)] public Vector3 right_hand_index_CMC { get => landmarks[59]; set => landmarks[59] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_index_MCP")] [AnimationTarget("right_hand_index_MCP", true)] public Vector3 right_hand_index_MCP { get => landmarks[60]; set => landmarks[60] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_index_IP")] [AnimationTarget("right_hand_index_IP", true)] public Vector3 right_hand_index_IP { get => landmarks[61]; set => landmarks[61] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_index_TIP")] [AnimationTarget("right_hand_index_TIP", true)] public Vector3 right_hand_index_TIP { get => landmarks[62]; set => landmarks[62] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_middle_CMC")] [AnimationTarget("right_hand_middle_CMC", true)] public Vector3 right_hand_middle_CMC { get => landmarks[63]; set => landmarks[63] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_middle_MCP")] [AnimationTarget("right_hand_middle_MCP", true)] public Vector3 right_hand_middle_MCP { get => landmarks[64]; set => landmarks[64] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_middle_IP")] [AnimationTarget("right_hand_middle_IP", true)] public Vector3 right_hand_middle_IP { get => landmarks[65]; set => landmarks[65] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_middle_TIP")] [AnimationTarget("right_hand_middle_TIP", true)] public Vector3 right_hand_middle_TIP { get => landmarks[66]; set => landmarks[66] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_ring_CMC")] [AnimationTarget("right_hand_ring_CMC", true)] public Vector3 right_hand_ring_CMC { get => landmarks[67]; set => landmarks[67] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_ring_MCP")] [AnimationTarget("right_hand_ring_MCP", true)] public Vector3 right_hand_ring_MCP { get => landmarks[68]; set => landmarks[68] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_ring_IP")] [AnimationTarget("right_hand_ring_IP", true)] public Vector3 right_hand_ring_IP { get => landmarks[69]; set => landmarks[69] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_ring_TIP")] [AnimationTarget("right_hand_ring_TIP", true)] public Vector3 right_hand_ring_TIP { get => landmarks[70]; set => landmarks[70] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_pinky_CMC")] [AnimationTarget("right_hand_pinky_CMC", true)] public Vector3 right_hand_pinky_CMC { get => landmarks[71]; set => landmarks[71] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_pinky_MCP")] [AnimationTarget("right_hand_pinky_MCP", true)] public Vector3 right_hand_pinky_MCP { get => landmarks[72]; set => landmarks[72] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_pinky_IP")] [AnimationTarget("right_hand_pinky_IP", true)] public Vector3 right_hand_pinky_IP { get => landmarks[73]; set => landmarks[73] = value;}
    [IgnoreMember] [ExposedProperty("right_hand_pinky_TIP")] [AnimationTarget("right_hand_pinky_TIP", true)] public Vector3 right_hand_pinky_TIP { get => landmarks[74]; set => landmarks[74] = value;}

    /// <summary>
    /// Three face anchors, slots 75 to 77, picked from the dense face points at source indices 4,
    /// 127 and 356 respectively rather than copied in order.
    /// </summary>
    [IgnoreMember] [ExposedProperty("face_nose")] [AnimationTarget("face_nose", true)] public Vector3 face_nose { get => landmarks[75]; set => landmarks[75] = value;}
    [IgnoreMember] [ExposedProperty("face_right_ear")] [AnimationTarget("face_right_ear", true)] public Vector3 face_right_ear { get => landmarks[76]; set => landmarks[76] = value;}
    [IgnoreMember] [ExposedProperty("face_left_ear")] [AnimationTarget("face_left_ear", true)] public Vector3 face_left_ear { get => landmarks[77]; set => landmarks[77] = value;}

    /// <summary>
    /// Final slot, 78; the only landmark MapStructToComponent writes without Rotate180, taking
    /// HipPosition as given, and the only slot with no entry in LANDMARK_NAMES.
    /// </summary>
    [IgnoreMember] [ExposedProperty("global_hip")] [AnimationTarget("global_hip", true)] public Vector3 global_hip { get => landmarks[78]; set => landmarks[78] = value;}

    #endregion

    #region Serialization Methods

    /// <summary>
    /// Holds 78 names in slot order, matching the property names above for slots 0 to 77, so
    /// LANDMARK_NAMES[i] names landmarks[i] for those indices; global_hip at slot 78 is not listed.
    /// </summary>
    public static string[] LANDMARK_NAMES { get; private set; } = new string[]
    {
        "nose", "left_eye_inner", "left_eye", "left_eye_outer", "right_eye_inner", "right_eye", "right_eye_outer", "left_ear", "right_ear", "mouth_left", "mouth_right", "left_shoulder", "right_shoulder", "left_elbow", "right_elbow", "left_wrist", "right_wrist", "left_pinky", "right_pinky", "left_index", "right_index", "left_thumb", "right_thumb", "left_hip", "right_hip", "left_knee", "right_knee", "left_ankle", "right_ankle", "left_heel", "right_heel", "left_foot_index", "right_foot_index", "left_hand_wrist", "left_hand_thumb_CMC", "left_hand_thumb_MCP", "left_hand_thumb_IP", "left_hand_thumb_TIP", "left_hand_index_CMC", "left_hand_index_MCP", "left_hand_index_IP", "left_hand_index_TIP", "left_hand_middle_CMC", "left_hand_middle_MCP", "left_hand_middle_IP", "left_hand_middle_TIP", "left_hand_ring_CMC", "left_hand_ring_MCP", "left_hand_ring_IP", "left_hand_ring_TIP", "left_hand_pinky_CMC", "left_hand_pinky_MCP", "left_hand_pinky_IP", "left_hand_pinky_TIP", "right_hand_wrist", "right_hand_thumb_CMC", "right_hand_thumb_MCP", "right_hand_thumb_IP", "right_hand_thumb_TIP", "right_hand_index_CMC", "right_hand_index_MCP", "right_hand_index_IP", "right_hand_index_TIP", "right_hand_middle_CMC", "right_hand_middle_MCP", "right_hand_middle_IP", "right_hand_middle_TIP", "right_hand_ring_CMC", "right_hand_ring_MCP", "right_hand_ring_IP", "right_hand_ring_TIP", "right_hand_pinky_CMC", "right_hand_pinky_MCP", "right_hand_pinky_IP", "right_hand_pinky_TIP", "face_nose", "face_right_ear", "face_left_ear"
    };

    /// <summary>
    /// Dense face points, each tagged with its index. It stays null until the first frame with a
    /// face arrives, is then allocated at FACE_LANDMARK_COUNT entries and reused on later frames.
    /// Values are stored as received, without Rotate180, unlike the three face anchors kept in
    /// landmarks.
    /// </summary>
    [Key("faceLandmarks")]
    [ExposedPropertyList("FaceLandmarks", false)]
    [DynamicListAnimationTarget("faceLandmarks", "index", false)]
    public MsgVector3[] faceLandmarks;
    
    /// <summary>
    /// Used by MessagePack to create an instance before filling its keyed members; assigns the same
    /// product identifier as the other constructor.
    /// </summary>
    [SerializationConstructor]
    public VisionInputComponent()
    {
        ProductID = -118999881;
    }
    
    /// <summary>
    /// Creates a component for one input source, storing deviceID in UserProductID.
    /// </summary>
    public VisionInputComponent(string deviceID) : base()
    {
        this.ProductID = -118999881;
        this.UserProductID = deviceID;
    }

    /// <summary>
    /// Required by the callback interface; nothing is prepared before serializing.
    /// </summary>
    public void OnBeforeSerialize()
    { }

    /// <summary>
    /// Runs after MessagePack has filled the members; the value restored here is the same one both
    /// constructors assign.
    /// </summary>
    public void OnAfterDeserialize()
    {
        // Check if ProductID is 0 (the result of a failed deserialize). If so, set it to what it should be
        if (ProductID == 0)
        {
            ProductID = -118999881;
        }
    }
    
    /// <summary>
    /// Copies one frame into this component. Flags, foot contacts and head rotation are overwritten
    /// on every call, while each landmark block is written only when its Has flag is set, so a part
    /// missing from this frame keeps the positions from the last frame that had it. Each loop reads
    /// a fixed count from its source, 33, 21 and 21, and assumes the source holds at least that
    /// many points.
    /// </summary>
    public void MapStructToComponent(VisionInputFrame frame)
    {
        // 1. Update Status Flags
        receivedBody = frame.HasPose;
        receivedLeftHand = frame.HasLeftHand;
        receivedRightHand = frame.HasRightHand;
        receivedFace = frame.HasFace;
        left_foot_contact = frame.LeftFootContact;
        right_foot_contact = frame.RightFootContact;
        headRotation = frame.HeadRotation;
        
        // 2. Update Landmarks
        
        // --- Pose (Indices 0-32) ---
        // IMPORTANT: X and Z axes are flipped
        if (receivedBody)
        {
            // Rotate180 negates X and Z, a half turn about the Y axis: a point (0.2, 0.5, -0.1) is
            // stored as (-0.2, 0.5, 0.1).
            var src = frame.PosePositions;
            // Loop through all 33 expected points
            for (int i = 0; i < 33; i++)
            {
                // Write directly to the landmarks array
                landmarks[i] = Rotate180(src[i]);
            }
        }

        // --- Left Hand (Indices 33-53) ---
        if (receivedLeftHand)
        {
            var src = frame.LeftHandPositions;
            for (int i = 0; i < 21; i++)
            {
                // Offset 33 places the left hand directly after the 33 pose slots.
                landmarks[33 + i] = Rotate180(src[i]);
            }
        }

        // --- Right Hand (Indices 54-74) ---
        if (receivedRightHand)
        {
            var src = frame.RightHandPositions;
            for (int i = 0; i < 21; i++)
            { 
                // Offset 54 is the 33 pose slots plus the 21 left-hand slots.
                landmarks[54 + i] = Rotate180(src[i]);
            }
        }

        // --- Face (Indices 75-77) ---
        if (receivedFace)
        {
            var src = frame.FacePositions;
            // The highest source index read below is 356, so the three anchors need at least 357
            // points; a 300-point face skips them but still fills the first 300 entries of
            // faceLandmarks.
            if (src.Length > 356)
            {
                // Map from the full landmark set (indices into src)
                face_nose = Rotate180(src[4]);
                face_right_ear = Rotate180(src[127]);
                face_left_ear = Rotate180(src[356]);
            }
            // Allocated once and reused, not cleared between frames, so when a later frame has
            // fewer points the tail entries keep the values from earlier frames.
            if (faceLandmarks == null)
            {
                faceLandmarks = new MsgVector3[FACE_LANDMARK_COUNT];
            }
            for (int i = 0; i < FACE_LANDMARK_COUNT && i < src.Length; i++)
            {
                // Stores the raw source point, not mirrored, and records i so each entry carries
                // its position in the list.
                faceLandmarks[i] = new MsgVector3 { index = i, value = src[i] };
            }
        }
        // --- Global Hip (Index 78) ---
        if (frame.HasHipPosition)
        {
            // Written only when the frame reports a hip position; otherwise slot 78 keeps its
            // previous value.
            global_hip = frame.HipPosition;
        }
    }
    
    /// <summary>
    /// Pre-transforms landmarks from MediaPipe to output format:
    /// - Negates X and Z (flip)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Rotate180(Vector3 v) => new Vector3(-v.X, v.Y, -v.Z);
    
    /// <summary>
    /// When faceLandmarks is present after reading, it is replaced by a new array whose entries
    /// carry only their index, with value left at its default; when it is null nothing is allocated
    /// and it stays null.
    /// </summary>
    public override void OnDeserialize()
    {
        if (faceLandmarks != null)
        {
            faceLandmarks = new MsgVector3[FACE_LANDMARK_COUNT];
            // The new array has FACE_LANDMARK_COUNT entries regardless of the length the
            // deserialized list had.
            for (int i = 0; i < FACE_LANDMARK_COUNT; i++)
            {
                faceLandmarks[i] = new MsgVector3 { index = i };
            }
        }
    }

    #endregion
}
