/*
 * Holds one face capture frame: 52 blendshape weights in a fixed array and three rotations for the
 * head and the two eyes. Named properties expose these to animation targeting and MessagePack
 * serialization. Update overwrites the frame in place, and GetValueByName and GetValueByIndex read
 * single weights, returning 0 when the name or index does not resolve. CreateNewLiveAction builds
 * a FaceCaptureLiveAction bound to the owning entity's AnimatableComponent and passes this
 * component to constraint initialization. The source device type sets ProductID at construction
 * and decides whether auto corrections are supported, and the path members place the component in
 * the entity's sync path.
 */
using Entities.Animation.Actions.LiveActions;
using EntityTypes.Animation.Attributes;
using Entities.Components.Animation;
using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Synchronization;
using EntityTypes.hypFaceAPP;
using EntityTypes.LiveInputFrames;
using MessagePack;
using System;
using System.Diagnostics;
using System.Numerics;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// With false passed, MessagePack serializes only members that carry a Key attribute; the
    /// IgnoreMember properties below are views over other storage and are left out of the payload.
    /// </summary>
    [MessagePackObject(false)]
    public class FaceCaptureComponent : BaseLiveInputComponent, IDeserializerHandler, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// CreateNewLiveAction registers the AnimatableComponent reference and initializes
        /// constraints under this key, and animatableKey returns the same string.
        /// </summary>
        public const string ANIMATABLE_KEY = "FaceCaptureKey";

        #region Description Members
        
        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;
        /// <summary>
        /// Built on each read, so it follows the current DeviceID.
        /// </summary>
        [IgnoreMember] public override string FriendlyName => "Live Face Capture:" + DeviceID;
        /// <summary>
        /// Only the TwoD source reports support; the wearable, iPhone and any other enum value give
        /// false.
        /// </summary>
        [IgnoreMember] public bool SupportsAutoCorrections => deviceType switch
        {
            FaceCaptureSourceDevice.JalvorixWearable => false,
            FaceCaptureSourceDevice.iPhone => false,
            FaceCaptureSourceDevice.TwoD => true,
            _ => false
        };
        #endregion

        #region ARKit Properties

        /// <summary>
        /// Fixed 52-slot store of blendshape weights, allocated by both constructors and serialized
        /// whole under this key. Each weight property below reads and writes one slot by index, and
        /// GetValueByName indexes the same array, so FaceShapesDefinitions must map names to these
        /// same slots for lookups to match the properties.
        /// </summary>
        [Key("blendshapeValues")]
        private float[] _blendshapeValues {get; set;}

        /// <summary>
        /// Returns the live array, not a copy, so writes through it change the component, and a
        /// held reference stays current because Update copies into this same array.
        /// </summary>
        [IgnoreMember] internal float[] BlendshapeValues => _blendshapeValues;

        /// <summary>
        /// Each weight property is a named view over one slot, so EyeBlinkLeft is slot 0 and
        /// TongueOut is slot 51; slots 0 to 32 are marked IgnoreMember and travel only inside the
        /// blendshapeValues array.
        /// </summary>
        [IgnoreMember] [ExposedProperty("eyeBlinkLeft")] [AnimationTarget("eyeBlinkLeft")] public float EyeBlinkLeft { get => _blendshapeValues[0]; set => _blendshapeValues[0] = value; }

        [IgnoreMember] [ExposedProperty("eyeLookDownLeft")] [AnimationTarget("eyeLookDownLeft")] public float EyeLookDownLeft { get => _blendshapeValues[1]; set => _blendshapeValues[1] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookInLeft")] [AnimationTarget("eyeLookInLeft")] public float EyeLookInLeft { get => _blendshapeValues[2]; set => _blendshapeValues[2] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookOutLeft")] [AnimationTarget("eyeLookOutLeft")] public float EyeLookOutLeft { get => _blendshapeValues[3]; set => _blendshapeValues[3] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookUpLeft")] [AnimationTarget("eyeLookUpLeft")] public float EyeLookUpLeft { get => _blendshapeValues[4]; set => _blendshapeValues[4] = value; }
        [IgnoreMember] [ExposedProperty("eyeSquintLeft")] [AnimationTarget("eyeSquintLeft")] public float EyeSquintLeft { get => _blendshapeValues[5]; set => _blendshapeValues[5] = value; }
        [IgnoreMember] [ExposedProperty("eyeWideLeft")] [AnimationTarget("eyeWideLeft")] public float EyeWideLeft { get => _blendshapeValues[6]; set => _blendshapeValues[6] = value; }

        [IgnoreMember] [ExposedProperty("eyeBlinkRight")] [AnimationTarget("eyeBlinkRight")] public float EyeBlinkRight { get => _blendshapeValues[7]; set => _blendshapeValues[7] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookDownRight")] [AnimationTarget("eyeLookDownRight")] public float EyeLookDownRight { get => _blendshapeValues[8]; set => _blendshapeValues[8] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookInRight")] [AnimationTarget("eyeLookInRight")] public float EyeLookInRight { get => _blendshapeValues[9]; set => _blendshapeValues[9] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookOutRight")] [AnimationTarget("eyeLookOutRight")] public float EyeLookOutRight { get => _blendshapeValues[10]; set => _blendshapeValues[10] = value; }
        [IgnoreMember] [ExposedProperty("eyeLookUpRight")] [AnimationTarget("eyeLookUpRight")] public float EyeLookUpRight { get => _blendshapeValues[11]; set => _blendshapeValues[11] = value; }
        [IgnoreMember] [ExposedProperty("eyeSquintRight")] [AnimationTarget("eyeSquintRight")] public float EyeSquintRight { get => _blendshapeValues[12]; set => _blendshapeValues[12] = value; }
        [IgnoreMember] [ExposedProperty("eyeWideRight")] [AnimationTarget("eyeWideRight")] public float EyeWideRight { get => _blendshapeValues[13]; set => _blendshapeValues[13] = value; }

        [IgnoreMember] [ExposedProperty("jawForward")] [AnimationTarget("jawForward")] public float JawForward { get => _blendshapeValues[14]; set => _blendshapeValues[14] = value; }
        [IgnoreMember] [ExposedProperty("jawLeft")] [AnimationTarget("jawLeft")] public float JawLeft { get => _blendshapeValues[15]; set => _blendshapeValues[15] = value; }
        [IgnoreMember] [ExposedProperty("jawRight")] [AnimationTarget("jawRight")] public float JawRight { get => _blendshapeValues[16]; set => _blendshapeValues[16] = value; }
        [IgnoreMember] [ExposedProperty("jawOpen")] [AnimationTarget("jawOpen")] public float JawOpen { get => _blendshapeValues[17]; set => _blendshapeValues[17] = value; }

        [IgnoreMember] [ExposedProperty("mouthClose")] [AnimationTarget("mouthClose")] public float MouthClose { get => _blendshapeValues[18]; set => _blendshapeValues[18] = value; }
        [IgnoreMember] [ExposedProperty("mouthFunnel")] [AnimationTarget("mouthFunnel")] public float MouthFunnel { get => _blendshapeValues[19]; set => _blendshapeValues[19] = value; }
        [IgnoreMember] [ExposedProperty("mouthPucker")] [AnimationTarget("mouthPucker")] public float MouthPucker { get => _blendshapeValues[20]; set => _blendshapeValues[20] = value; }
        [IgnoreMember] [ExposedProperty("mouthLeft")] [AnimationTarget("mouthLeft")] public float MouthLeft { get => _blendshapeValues[21]; set => _blendshapeValues[21] = value; }
        [IgnoreMember] [ExposedProperty("mouthRight")] [AnimationTarget("mouthRight")] public float MouthRight { get => _blendshapeValues[22]; set => _blendshapeValues[22] = value; }
        [IgnoreMember] [ExposedProperty("mouthSmileLeft")] [AnimationTarget("mouthSmileLeft")] public float MouthSmileLeft { get => _blendshapeValues[23]; set => _blendshapeValues[23] = value; }
        [IgnoreMember] [ExposedProperty("mouthSmileRight")] [AnimationTarget("mouthSmileRight")] public float MouthSmileRight { get => _blendshapeValues[24]; set => _blendshapeValues[24] = value; }
        [IgnoreMember] [ExposedProperty("mouthFrownLeft")] [AnimationTarget("mouthFrownLeft")] public float MouthFrownLeft { get => _blendshapeValues[25]; set => _blendshapeValues[25] = value; }
        [IgnoreMember] [ExposedProperty("mouthFrownRight")] [AnimationTarget("mouthFrownRight")] public float MouthFrownRight { get => _blendshapeValues[26]; set => _blendshapeValues[26] = value; }
        [IgnoreMember] [ExposedProperty("mouthDimpleLeft")] [AnimationTarget("mouthDimpleLeft")] public float MouthDimpleLeft { get => _blendshapeValues[27]; set => _blendshapeValues[27] = value; }
        [IgnoreMember] [ExposedProperty("mouthDimpleRight")] [AnimationTarget("mouthDimpleRight")] public float MouthDimpleRight { get => _blendshapeValues[28]; set => _blendshapeValues[28] = value; }
        [IgnoreMember] [ExposedProperty("mouthStretchLeft")] [AnimationTarget("mouthStretchLeft")] public float MouthStretchLeft { get => _blendshapeValues[29]; set => _blendshapeValues[29] = value; }
        [IgnoreMember] [ExposedProperty("mouthStretchRight")] [AnimationTarget("mouthStretchRight")] public float MouthStretchRight { get => _blendshapeValues[30]; set => _blendshapeValues[30] = value; }
        [IgnoreMember] [ExposedProperty("mouthRollLower")] [AnimationTarget("mouthRollLower")] public float MouthRollLower { get => _blendshapeValues[31]; set => _blendshapeValues[31] = value; }
        [IgnoreMember] [ExposedProperty("mouthRollUpper")] [AnimationTarget("mouthRollUpper")] public float MouthRollUpper { get => _blendshapeValues[32]; set => _blendshapeValues[32] = value; }
        /// <summary>
        /// From here to TongueOut the properties also carry Key attributes, so slots 33 to 51 are
        /// serialized twice, once in the array and once under their own keys. Their setters write
        /// into the array, so it must already be allocated when deserialization assigns them, and
        /// the serialization constructor does that.
        /// </summary>
        [ExposedProperty("mouthShrugLower")] [AnimationTarget("mouthShrugLower")] [Key("mouthShrugLower")] public float MouthShrugLower { get => _blendshapeValues[33]; set => _blendshapeValues[33] = value; }
        [ExposedProperty("mouthShrugUpper")] [AnimationTarget("mouthShrugUpper")] [Key("mouthShrugUpper")] public float MouthShrugUpper { get => _blendshapeValues[34]; set => _blendshapeValues[34] = value; }
        [ExposedProperty("mouthPressLeft")] [AnimationTarget("mouthPressLeft")] [Key("mouthPressLeft")] public float MouthPressLeft { get => _blendshapeValues[35]; set => _blendshapeValues[35] = value; }
        [ExposedProperty("mouthPressRight")] [AnimationTarget("mouthPressRight")] [Key("mouthPressRight")] public float MouthPressRight { get => _blendshapeValues[36]; set => _blendshapeValues[36] = value; }
        [ExposedProperty("mouthLowerDownLeft")] [AnimationTarget("mouthLowerDownLeft")] [Key("mouthLowerDownLeft")] public float MouthLowerDownLeft { get => _blendshapeValues[37]; set => _blendshapeValues[37] = value; }
        [ExposedProperty("mouthLowerDownRight")] [AnimationTarget("mouthLowerDownRight")] [Key("mouthLowerDownRight")] public float MouthLowerDownRight { get => _blendshapeValues[38]; set => _blendshapeValues[38] = value; }
        [ExposedProperty("mouthUpperUpLeft")] [AnimationTarget("mouthUpperUpLeft")] [Key("mouthUpperUpLeft")] public float MouthUpperUpLeft { get => _blendshapeValues[39]; set => _blendshapeValues[39] = value; }
        [ExposedProperty("mouthUpperUpRight")] [AnimationTarget("mouthUpperUpRight")] [Key("mouthUpperUpRight")] public float MouthUpperUpRight { get => _blendshapeValues[40]; set => _blendshapeValues[40] = value; }

        [ExposedProperty("browDownLeft")] [AnimationTarget("browDownLeft")] [Key("browDownLeft")] public float BrowDownLeft { get => _blendshapeValues[41]; set => _blendshapeValues[41] = value; }
        [ExposedProperty("browDownRight")] [AnimationTarget("browDownRight")] [Key("browDownRight")] public float BrowDownRight { get => _blendshapeValues[42]; set => _blendshapeValues[42] = value; }
        [ExposedProperty("browInnerUp")] [AnimationTarget("browInnerUp")] [Key("browInnerUp")] public float BrowInnerUp { get => _blendshapeValues[43]; set => _blendshapeValues[43] = value; }
        [ExposedProperty("browOuterUpLeft")] [AnimationTarget("browOuterUpLeft")] [Key("browOuterUpLeft")] public float BrowOuterUpLeft { get => _blendshapeValues[44]; set => _blendshapeValues[44] = value; }
        [ExposedProperty("browOuterUpRight")] [AnimationTarget("browOuterUpRight")] [Key("browOuterUpRight")] public float BrowOuterUpRight { get => _blendshapeValues[45]; set => _blendshapeValues[45] = value; }

        [ExposedProperty("cheekPuff")] [AnimationTarget("cheekPuff")] [Key("cheekPuff")] public float CheekPuff { get => _blendshapeValues[46]; set => _blendshapeValues[46] = value; }
        [ExposedProperty("cheekSquintLeft")] [AnimationTarget("cheekSquintLeft")] [Key("cheekSquintLeft")] public float CheekSquintLeft { get => _blendshapeValues[47]; set => _blendshapeValues[47] = value; }
        [ExposedProperty("cheekSquintRight")] [AnimationTarget("cheekSquintRight")] [Key("cheekSquintRight")] public float CheekSquintRight { get => _blendshapeValues[48]; set => _blendshapeValues[48] = value; }

        [ExposedProperty("noseSneerLeft")] [AnimationTarget("noseSneerLeft")] [Key("noseSneerLeft")] public float NoseSneerLeft { get => _blendshapeValues[49]; set => _blendshapeValues[49] = value; }
        [ExposedProperty("noseSneerRight")] [AnimationTarget("noseSneerRight")] [Key("noseSneerRight")] public float NoseSneerRight { get => _blendshapeValues[50]; set => _blendshapeValues[50] = value; }
        [ExposedProperty("tongueOut")] [AnimationTarget("tongueOut")] [Key("tongueOut")] public float TongueOut { get => _blendshapeValues[51]; set => _blendshapeValues[51] = value; }

        /// <summary>
        /// Rotations live in their own auto-properties rather than the array, and only Update
        /// changes them; until the first Update they hold the default Quaternion, whose components
        /// are all zero.
        /// </summary>
        [ExposedProperty("headRotation")] [AnimationTarget("headRotation")] [Key("headRotation")] public Quaternion HeadRotation { get; private set; }
        /// <summary>
        /// Serialized as eyeRotation0 and eyeRotation1 but targeted for animation as
        /// eyeRotationLeft and eyeRotationRight; Update assigns the left eye to 0 and the right eye
        /// to 1.
        /// </summary>
        [ExposedProperty("eyeRotation0")] [AnimationTarget("eyeRotationLeft")] [Key("eyeRotation0")] public Quaternion EyeRotation0 { get; private set; }
        [ExposedProperty("eyeRotation1")] [AnimationTarget("eyeRotationRight")] [Key("eyeRotation1")] public Quaternion EyeRotation1 { get; private set; }

        #endregion


        /// <summary>
        /// Defaults to JalvorixWearable, which the serialization constructor keeps unless a
        /// serialized deviceType replaces it; SupportsAutoCorrections reads it on every access.
        /// </summary>
        [Key("deviceType")] private FaceCaptureSourceDevice deviceType { get; set; } = FaceCaptureSourceDevice.JalvorixWearable;


        /// <summary>
        /// Allocating the array here lets the keyed weight setters run during deserialization. The
        /// ProductID set here is the non-TwoD value.
        /// </summary>
        [SerializationConstructor]
        public FaceCaptureComponent()
        {
            ProductID = -462091950;
            _blendshapeValues = new float[52];
        }
        /// <summary>
        /// ProductID is chosen once here: TwoD gets one value, and every other device type gets the
        /// same value the parameterless constructor uses.
        /// </summary>
        public FaceCaptureComponent(FaceCaptureSourceDevice sourceDeviceType)
        {
            deviceType = sourceDeviceType;
            ProductID = deviceType == FaceCaptureSourceDevice.TwoD ? -1256824321 : -462091950;
            _blendshapeValues = new float[52];
        }

        /// <summary>
        /// Looks up the AnimatableComponent on the owning entity and binds it to the new action
        /// twice: as the live target component and as a named reference under ANIMATABLE_KEY. The
        /// target key is set before InitializeConstraints, which receives the key, this component
        /// and null.
        /// </summary>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            var e = entity;
            var animatableComponent = e.GetComponent<AnimatableComponent>();
            var liveAction = new FaceCaptureLiveAction(e.name, DeviceID, ProductID);
            liveAction.liveTargetReference.component = animatableComponent;
            liveAction.AddReference(ANIMATABLE_KEY, animatableComponent);
            liveAction.liveTargetReferenceKey = ANIMATABLE_KEY;
            liveAction.InitializeConstraints(ANIMATABLE_KEY, this, null);
            return liveAction;
        }

        public void Update(float[] blendshapes, Quaternion headRotation, Quaternion leftEyeRotation, Quaternion rightEyeRotation)
        {
            // The assert exists only in debug builds. In release, a shorter array makes Array.Copy
            // throw ArgumentException, and a longer one has its extra values ignored.
            Debug.Assert(blendshapes.Length == 52);
            // Copying into the existing array, rather than assigning the parameter, means later
            // changes to the caller's array do not reach the component, and references obtained
            // through BlendshapeValues stay current.
            Array.Copy(blendshapes, _blendshapeValues, 52);
            HeadRotation = headRotation;
            EyeRotation0 = leftEyeRotation;
            EyeRotation1 = rightEyeRotation;
        }

        /// <summary>
        /// Resolves the name through FaceShapesDefinitions.GetIndex and returns 0 for any negative
        /// index instead of indexing the array.
        /// </summary>
        public float GetValueByName(string name)
        {
            int idx = FaceShapesDefinitions.GetIndex(name);
            if (idx < 0) return 0;
            return _blendshapeValues[idx];
        }

        public float GetValueByIndex(int index)
        {
            // Checks bounds against the fixed 52 slots: index 51 returns TongueOut, while -1 or 52
            // return 0.
            if (index < 0 || index >= 52) return 0;
            return _blendshapeValues[index];
        }

        /// <summary>
        /// Changes only deviceType, and with it SupportsAutoCorrections; ProductID keeps the value
        /// chosen by the constructor.
        /// </summary>
        public void SetDeviceType(FaceCaptureSourceDevice deviceType)
        {
            this.deviceType = deviceType;
        }

        #region SYNCHRONIZATION
        /// <summary>
        /// The segment is the component's guid. TotalPath appends it to the owning entity's path
        /// through SerializedPropertyChange.BuildPath, so it needs entity to be set.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
        #endregion


        #region DEPRECATED STUFF
        /// <summary>
        /// Both methods have empty bodies, so calling either leaves the component unchanged. Their
        /// sync names are the constant strings declared below.
        /// </summary>
        [Syncable(SET_CONFIGURATION)] [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")] public void SetConfiguration(CorrectionConfiguration a) {}
        [Syncable(RESET_CONFIGURATION)] [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")] public void ResetConfiguration() {}
        /// <summary>
        /// Empty type that serves only as the parameter of SetConfiguration; with true passed,
        /// MessagePack would key members by property name, though it has none.
        /// </summary>
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        [MessagePackObject(true)] public class CorrectionConfiguration { }
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public const string SET_CONFIGURATION = "set-config";
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public const string RESET_CONFIGURATION = "reset-config";
        #endregion
    }
}
