/*
 * Turns live sensor input into a humanoid's body (hips) position and left and right foot IK
 * targets, and exposes them as animatable properties. On the live path, PlaybackTimeless first
 * updates the tracker yaw correction. It then steps the SensorBodyModel with a reused parameter
 * object and copies the results into bodyPosition and the foot targets. Post-processing has a
 * required order: OnStartPostProcess allocates or reuses per-frame cache curves and layers, then
 * OnFrame fills them one frame at a time. OnEndPostProcess then bakes the layers, runs locking,
 * reach, smoothing and knee-angle passes, and gives the baked curves to the scene-side component.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.PropertyAnimatable;
using System.Diagnostics;
using MessagePack;
using Entities.Animation.Actions;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Persistence;
using IWorld = Entities.Persistence.IWorld;
using Entities.Components.Physics;
using Entities.Components.Animation;
using Entities.Components.Reference;
using EntityTypes.Animation.Attributes;
using Entities.Connection;
using Entities.Synchronization;
using Entities.Animation.AnimXCurves;
using EntityTypes;
using EntityTypes.Color;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation;
using Entities.Animation.Curves;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Animation;

namespace Entities.Components.Locomotion
{
	/// <summary>
	/// Only newtonComponentReference is serialized. Every other member is [IgnoreMember], so
	/// OnDeserialize has to rebuild the body model.
	/// </summary>
	[MessagePackObject]
	public class LocomotionComponent : DependableEntityComponent, IGizmoPassHandler, ISynchronizedMemberPathSegment, IDeserializerHandler
	{
		/// <summary>
		/// The accessors below read .component from this reference without checking it first.
		/// Initialize or deserialization must therefore bind it before any playback or post-process
		/// call.
		/// </summary>
		[Key("newtonComponentReference")]
		public readonly ComponentReference<NewtonComponent> newtonComponentReference = new ComponentReference<NewtonComponent>();

		[IgnoreMember]
		public NewtonComponent newtonComponent => newtonComponentReference.component;

		/// <summary>
		/// Unlike the bone transform accessors that follow, this one dereferences the component
		/// with no null-conditional. The bone accessors return null only when the humanoid itself
		/// is null, and they are looked up again on each access.
		/// </summary>
		[IgnoreMember]
		HumanoidComponent humanoidComponent => newtonComponentReference.component.humanoidComponent;
		[IgnoreMember]
		TransformComponent hipsTransform => humanoidComponent?.GetBoneEntity(HumanBodyBone.Hips).transform;
		[IgnoreMember]
		TransformComponent leftLegTransform => humanoidComponent?.GetBoneEntity(HumanBodyBone.LeftFootIK).transform;
		[IgnoreMember]
		TransformComponent rightLegTransform => humanoidComponent?.GetBoneEntity(HumanBodyBone.RightFootIK).transform;

		/// <summary>
		/// Source of the per-foot lock flags that both parameter builders and OnFrame read.
		/// </summary>
		[IgnoreMember]
		public BipedGaitContainerComponent footGaitAnalyzerComponent { get => newtonComponentReference.component.footGaitAnalyzerComponent; }

		/// <summary>
		/// Replaced as a whole object by Initialize and Reset, which discards any simulation state.
		/// It stays null until one of them runs, and PlaybackTimeless, OnFrame and OnGizmoDraw
		/// dereference it directly.
		/// </summary>
		[IgnoreMember]
		public SensorBodyModel bodymodel { get; private set; } = null;
		/// <summary>
		/// One instance is refilled on every live frame by GetLiveBodyModelParam. The post-process
		/// path builds a fresh parameter object per frame instead.
		/// </summary>
		[IgnoreMember]
		private readonly SensorBodyModel.BodyModelParam _bodyModelParam = new SensorBodyModel.BodyModelParam();

		[IgnoreMember]
		[ExposedProperty("Use Orientation Correction")]
		public bool UseOrientationCorrection { get; set; } = true;

		[IgnoreMember]
		[ExposedProperty("Show Orientation Correction Debug")]
		public bool ShowOrientationCorrectionDebug { get; set; } = false;

		/// <summary>
		/// Not read anywhere in this class.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("Use raw locomotion data")]
		public bool UseRawLocomotionData { get; set; } = false;

		/// <summary>
		/// Wraps a getter of bodyPosition, so without layers it reports the live value. During
		/// post-processing its layers carry the cached and baked curves instead.
		/// </summary>
		[IgnoreMember]
		public PropertyVector3Animatable bodyPositionPost { get; private set;}
		[IgnoreMember]
		[AnimationTarget("BodyPosition", "X", "Y", "Z")]
		[ExposedProperty("Body Position")]
		public Vector3 bodyPosition { get; private set;} = Vector3.Zero;

		/// <summary>
		/// Written by ChangeSnapSpacingSetHeight, which clamps it to the MIN/MAX step heights
		/// below. It is read through SnapSpacingParamValue.
		/// </summary>
		[IgnoreMember]
		[AnimationTarget("SnapSpacing", isActionRestricted: true)]
		[ExposedProperty("Snap Spacing")]
		public float SnapSpacing { get; internal set; }

		/// <summary>
		/// Curve path under the action's "*MainTarget*" that ChangeSnapSpacingSetHeight looks up or
		/// creates.
		/// </summary>
		public const string SNAPSPACING_PATH = "!.LocomotionComponent.SnapSpacing";
		public const string USE_SNAPSPACING_PATH = "!.LocomotionComponent.UseSnapSpacing";

		/// <summary>
		/// Bounds used by the clamp in ChangeSnapSpacingSetHeight. For example, 0.05 becomes 0.1
		/// and 0.7 becomes 0.5.
		/// </summary>
		public const float DEFAULT_SNAPSPACING_STEP_HEIGHT = 0.2f;
		public const float MIN_SNAPSPACING_STEP_HEIGHT = 0.1f;
		public const float MAX_SNAPSPACING_STEP_HEIGHT = 0.5f;

		[IgnoreMember]
		[AnimationTarget("UseSnapSpacing", isActionRestricted: true)]
		[ExposedProperty("Use Snap Spacing")]
		public bool UseSnapSpacing = false;

		/// <summary>
		/// Spacing handed to the body model and to the snap rounding in OnFrame. With snapping off,
		/// or on with SnapSpacing 0, it is 100. With snapping on and SnapSpacing -0.3 it is 0.3. It
		/// is never zero or negative.
		/// </summary>
		[IgnoreMember]
		private float SnapSpacingParamValue => UseSnapSpacing ? (SnapSpacing == 0 ? 100f : Mathf.Abs(SnapSpacing)) : 100f;

		/// <summary>
		/// In live playback this is stored in the local space of the hips' parent, converted from
		/// the body model's foot target.
		/// </summary>
		[IgnoreMember]
		[AnimationTarget("LeftFootIKTargetPosition", "X", "Y", "Z")]
		[ExposedProperty("Left Foot IK Target")]
		public Vector3 leftFootIKTargetPosition { get; private set; } = Vector3.Zero;

		[IgnoreMember]
		[AnimationTarget("RightFootIKTargetPosition", "X", "Y", "Z")]
		[ExposedProperty("Right Foot IK Target")]
		public Vector3 rightFootIKTargetPosition { get; private set; } = Vector3.Zero;

		[IgnoreMember]
		public PropertyVector3Animatable leftFootIKPositionPost { get; private set;}
		[IgnoreMember]
		public PropertyVector3Animatable rightFootIKPositionPost { get; private set;}

		/// <summary>
		/// The tracker counts as attached only for indices in [0, NoSensor). The default NoSensor
		/// value and any negative value count as none.
		/// </summary>
		public bool HasTrackerAttached() => trackerBindingBone >= 0 && trackerBindingBone < (int)LiveInput.MCUSensor.NoSensor;

		/// <summary>
		/// Sync key that ties the Syncable attribute to ChangeSnapSpacingSetHeight.
		/// </summary>
		public const string SNAP_SPACING_CHANGE_STEP_HEIGHT = "SnapSpacing_ChangeStepHeight";

		/// <summary>
		/// Rebuilt from the current humanoid at each OnStartPostProcess. OnFrame uses it for the
		/// per-leg MoveToReach calls.
		/// </summary>
		[IgnoreMember]
		private IKbody _ikBody;

		/// <summary>
		/// Holds a HumanBodyBone cast to int, with MCUSensor.NoSensor as the "none" sentinel. Both
		/// parameter builders cast it back to HumanBodyBone.
		/// </summary>
		[IgnoreMember]
		[AnimationTarget("trackerBindingBone", isActionRestricted: true)]
		[ExposedProperty("Tracker Binding Bone")]
		public int trackerBindingBone { get; private set; } = (int)LiveInput.MCUSensor.NoSensor;

		[IgnoreMember]
		[AnimationTarget("trackerPosition", isActionRestricted: true)]
		[ExposedProperty("Tracker Position")]
		public Vector3 trackerPosition { get; private set; } = Vector3.Zero;

		[IgnoreMember]
		[AnimationTarget("trackerOrientation", isActionRestricted: true)]
		[ExposedProperty("Tracker Orientation")]
		public Quaternion trackerOrientation { get; private set; } = Quaternion.Identity;

		/// <summary>
		/// Yaw offset that CalculateTrackerOrientationCorrection moves smoothly toward the
		/// hips/tracker difference. Reset sets it to 0 and OnAfterCalibration seeds it.
		/// </summary>
		[IgnoreMember]
		[AnimationTarget("trackerOrientationCorrection", isActionRestricted: true)]
		[ExposedProperty("Tracker Orientation Correction")]
		public float TrackerOrientationCorrection { get; internal set; } = 0;

		/// <summary>
		/// Scales the speed of the orientation smoothing, and in OnFrame a value above 0.5 marks a
		/// frame as a good tracker frame.
		/// </summary>
		[IgnoreMember]
		[AnimationTarget("trackerConfidence", isActionRestricted: true)]
		[ExposedProperty("Tracker Confidence")]
		public float TrackerConfidence { get; private set; } = 0f;

		[IgnoreMember]
		[AnimationTarget("trackerLevelConfidence", isActionRestricted: true)]
		[ExposedProperty("Tracker Level Confidence")]
		public float TrackerLevelConfidence { get; private set; } = 0f;

		[IgnoreMember]
		[ExposedProperty("Show Tracker")]
		public bool ShowTracker { get; set; } = false;

		/// <summary>
		/// Column indices into _cacheIsLocked and _foot: 0 is the left foot, 1 the right.
		/// </summary>
		private const int LEFT_FOOT_IK = 0;
		private const int RIGHT_FOOT_IK = 1;
		private const int NUMBER_OF_FEET = 2;
		/// <summary>
		/// In OnFrame, a tracker confidence strictly above this marks the frame as the last good
		/// tracker frame.
		/// </summary>
		private const float TRACKER_CONFIDENCE_FOR_GOOD_FRAME = 0.5f;
		/// <summary>
		/// 5 × 100 = 500 frames, which is five seconds at SAMPLE_RATE. SAMPLE_RATE is a const, so
		/// it can be declared further down.
		/// </summary>
		private const int MINIMUM_FRAME_GAP_FOR_COIL_DRIFT = (int) (5f*SAMPLE_RATE);
		/// <summary>
		/// Compared with the magnitude of the body model's TrackerErrorTarget. Only errors larger
		/// than this trigger the drift catch-up in OnFrame.
		/// </summary>
		private const float GAP_FOR_COIL_DRIFT_THRESHOLD = 0.2f;
		/// <summary>
		/// Rate of every cache curve and of the fixed post-process delta time (1/100 s). Frame i
		/// sits at i/100 s.
		/// </summary>
		private const int SAMPLE_RATE = 100;

		/// <summary>
		/// Per-frame post-process caches with one key per frame, allocated for totalFrames at
		/// SAMPLE_RATE. They serve as the MAIN layers of the body and foot animatables.
		/// </summary>
		[IgnoreMember]
		private Vector3Curve _cacheBoneBody;
		[IgnoreMember]
		private Vector3Curve _cacheBoneLeftLeg;
		/// <summary>
		/// Additive foot layers. They are zeroed at each start and refilled from their stored
		/// buffer when a run resumes after frame 0.
		/// </summary>
		[IgnoreMember]
		private Vector3Curve _cacheBoneLeftLegAdditive;
		[IgnoreMember]
		private Vector3Curve _cacheBoneRightLeg;
		[IgnoreMember]
		private Vector3Curve _cacheBoneRightLegAdditive;

		/// <summary>
		/// Per frame, the vector from the hips to the left upper leg, in the hips' parent space. It
		/// is added for the left hip joint and subtracted for the right one in the reach and knee
		/// passes.
		/// </summary>
		[IgnoreMember]
		private Vector3Curve _cacheHipBoneDirection;
		/// <summary>
		/// Filled only by PostSmoothKneePopFilterCaching at the end of a run.
		/// </summary>
		[IgnoreMember]
		private FloatCurve _cacheLeftKneeAngles;
		[IgnoreMember]
		private FloatCurve _cacheRightKneeAngles;
		[IgnoreMember]
		private FloatCurve _cacheLeftLegTwist;
		[IgnoreMember]
		private FloatCurve _cacheRightLegTwist;

		/// <summary>
		/// Lock flag per [frame, foot], written in OnFrame or CacheKey and read by the locking and
		/// drift passes.
		/// </summary>
		[IgnoreMember]
		private bool[,] _cacheIsLocked;

		/// <summary>
		/// Fallback values behind leftLegAnglePost and rightLegAnglePost. Nothing in this class
		/// changes them from 180.
		/// </summary>
		[IgnoreMember]
		public float LeftLegMaxKneeAngle { get; private set; } = 180f;
		[IgnoreMember]
		public float RightLegMaxKneeAngle { get; private set; } = 180f;

		[IgnoreMember]
		internal ToeBendState toeBendState { get; private set; } = new ToeBendState(NUMBER_OF_FEET);

		/// <summary>
		/// Timeout given to SetTracker. GetLiveBodyModelParam compares the accumulated
		/// _trackerDeltaTime against it only when it is above 0.
		/// </summary>
		[IgnoreMember]
		private float _trackerBoneTimer = 0f;
		[IgnoreMember]
		private float _trackerDeltaTime = 0f;
		/// <summary>
		/// Smoothed rate carried between SetSmoothTrackerOrientationCorrection calls. It is zeroed
		/// whenever correction is skipped or the tracker is reset.
		/// </summary>
		[IgnoreMember]
		private float _trackerOrientationCorrectionVelocity = 0f;

		/// <summary>
		/// Frame count of the current cache allocation. A different count at the next
		/// OnStartPostProcess forces reallocation, and cleanup sets it back to 0.
		/// </summary>
		[IgnoreMember]
		private int _totalFrames = 0;

		/// <summary>
		/// First frame of the current run. On the reuse path, resampling and additive restoring
		/// begin here.
		/// </summary>
		[IgnoreMember]
		private int _processingStartFrame;

		[IgnoreMember]
		public PropertyFloatAnimatable leftLegAnglePost { get; private set;}
		[IgnoreMember]
		public PropertyFloatAnimatable rightLegAnglePost { get; private set;}

		/// <summary>
		/// Their default getters return 0. Real twist values arrive only as layers assigned from a
		/// post-process component.
		/// </summary>
		[IgnoreMember]
		public PropertyFloatAnimatable leftLegTwistPost { get; private set;}
		[IgnoreMember]
		public PropertyFloatAnimatable rightLegTwistPost { get; private set;}

		/// <summary>
		/// Two per-foot filters indexed by LEFT_FOOT_IK and RIGHT_FOOT_IK. They exist only when
		/// Foot_IK_Filter was on at start.
		/// </summary>
		[IgnoreMember]
		private MonkeyFoot[] _foot;

		/// <summary>
		/// When false, OnFrame writes raw foot positions and skips snapping, reach correction,
		/// foot-down and tracker drift.
		/// </summary>
		[IgnoreMember]
		public bool Foot_IK_Filter = true;

		/// <summary>
		/// Gates the hip-direction and twist caching in OnFrame and the knee-angle pass at the end.
		/// Without the hip direction cache, PostIKReachFilter also returns early.
		/// </summary>
		[IgnoreMember]
		public bool KneePop_Filter = true;

		[IgnoreMember]
		public override string FriendlyName => "Locomotion";

		/// <summary>
		/// The component guid string. TotalPath appends it to the entity path for synchronized
		/// property paths.
		/// </summary>
		[IgnoreMember]
		public string PathSegment => guid.ToString();

		[IgnoreMember]
		public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);

		/// <summary>
		/// Each animatable wraps a getter on the matching field, so before any layer is added it
		/// reports the current value.
		/// </summary>
		public LocomotionComponent()
		{
			bodyPositionPost = new PropertyVector3Animatable(() => bodyPosition);
			leftFootIKPositionPost = new PropertyVector3Animatable(() => leftFootIKTargetPosition);
			rightFootIKPositionPost = new PropertyVector3Animatable(() => rightFootIKTargetPosition);

			leftLegAnglePost = new PropertyFloatAnimatable(() => LeftLegMaxKneeAngle);
			rightLegAnglePost = new PropertyFloatAnimatable(() => RightLegMaxKneeAngle);

			leftLegTwistPost = new PropertyFloatAnimatable(() => {
				return 0;
			});

			rightLegTwistPost = new PropertyFloatAnimatable(() => {
				return 0;
			});
		}

		/// <summary>
		/// Last frame whose tracker confidence exceeded 0.5. Each run resets it to 0, and the drift
		/// catch-up spreads corrections from it to the current frame.
		/// </summary>
		[IgnoreMember]
		private int _lastGoodTrackerFrame = 0;

		/// <summary>
		/// Binds the Newton component first, because the SensorBodyModel is built from it with the
		/// given offset.
		/// </summary>
		public void Initialize(BipedGaitContainerComponent footGaitAnalyzerComponent, NewtonComponent newtonComponent, Vector3 offset)
		{
			newtonComponentReference.component = newtonComponent;
			bodymodel = new SensorBodyModel(newtonComponent, offset);
		}

		/// <summary>
		/// Building a new SensorBodyModel drops all simulation state. OnDeserialize,
		/// OnAfterCalibration, RestoreSimulationState and OnStartPostProcess all rely on this.
		/// </summary>
		[ExposedMethod]
		public void Reset(Vector3 offset)
		{
			bodymodel = new SensorBodyModel(newtonComponent, offset);
			TrackerOrientationCorrection = 0f;
		}

		/// <summary>
		/// Walks from the Newton component to its paired capture device, then to the live action's
		/// Newton component, and returns that component's locomotion. It returns null at any
		/// missing link or when the live action is not of the expected type.
		/// </summary>
		internal LocomotionComponent GetLiveLocomotionComponent()
		{
			if (newtonComponent == null)
				return null;
			if (newtonComponent.TryGetPairedBodyCapture(out IWorld.PairedSensorhubDevice<LiveInput.BaseLiveInputComponent> liveInputComponent, true, true) == false)
				return null;
			if (!(liveInputComponent?.liveAction is SmartsuitProLiveAction smartsuitProLiveInputAction))
				return null;
			NewtonComponent referencedNewton = smartsuitProLiveInputAction.liveNewtonReference.component;
			if (referencedNewton == null)
				return null;
			return referencedNewton.locomotionComponent;
		}

		/// <summary>
		/// The correction is updated before the parameters are built so that this frame's body
		/// model step already uses the new TrackerOrientationCorrection.
		/// </summary>
		public void PlaybackTimeless(LiveInput.SmartsuitProComponent smartsuitProComponent, TimeLong deltaTime)
		{
			// Without a hips bone, nothing is updated and the outputs keep their previous values.
			var hip = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
			if (hip == null)
				return;

			// The foot targets are converted into the hips' parent local space. bodyPosition is
			// copied unchanged from the body model.
			var parent = hip.parent.transform;
			CalculateTrackerOrientationCorrection(smartsuitProComponent, deltaTime.GetSeconds());
			bodymodel.Update(smartsuitProComponent, GetLiveBodyModelParam(deltaTime.GetSeconds()));
			bodyPosition = bodymodel.bodyPosition;
			leftFootIKTargetPosition = parent.InverseTransformPoint(bodymodel.GetFootIKTarget(SmartsuitMCUSensorType.LeftFoot));
			rightFootIKTargetPosition = parent.InverseTransformPoint(bodymodel.GetFootIKTarget(SmartsuitMCUSensorType.RightFoot));
		}

		/// <summary>
		/// SnapSpacing is clamped and assigned before the null check, so the property changes even
		/// when there is no action to key.
		/// </summary>
		[Syncable(SNAP_SPACING_CHANGE_STEP_HEIGHT)]
		public void ChangeSnapSpacingSetHeight(float newValue, TimeAction action)
		{
			SnapSpacing = Mathf.Clamp(newValue, MIN_SNAPSPACING_STEP_HEIGHT, MAX_SNAPSPACING_STEP_HEIGHT);

			if (action == null)
			{
				Logger.GetLogger().Warning($"{nameof(ChangeSnapSpacingSetHeight)} action is null");
				return;
			}

			// An existing curve gets key 0 overwritten and is marked dirty. Otherwise a new
			// one-key curve at time zero, sampled at 100, is added to the main target.
			if(action.TryGetFCurve("*MainTarget*", SNAPSPACING_PATH, out IAnimationCurve existing))
			{
				existing.SetKeyValue(0, newValue);
				existing.SetDirty();
			}
			else
			{
				FloatCurve newCurve = new FloatCurve(0, CurveKeyType.SMALL, TimeLong.zero, SAMPLE_RATE);
				newCurve.AddKey(TimeLong.zero, newValue);

				action.AddFCurve("*MainTarget*", SNAPSPACING_PATH, newCurve);
			}

			// Runs after either branch so the action's time range includes the edited curve.
			action.fCurves.RequestTimeRangeUpdate();
		}

		/// <summary>
		/// Applies the 0.2 default through the same clamping and keying path.
		/// </summary>
		public void SetDefaultEnabledSnapSpacingHeight(TimeAction action) => ChangeSnapSpacingSetHeight(DEFAULT_SNAPSPACING_STEP_HEIGHT, action);

		/// <summary>
		/// Restarts the timeout countdown. A timeout of 0 or less never expires, because the expiry
		/// test in GetLiveBodyModelParam requires _trackerBoneTimer &gt; 0.
		/// </summary>
		public void SetTracker(HumanBodyBone trackerAttachedToBone, Vector3 position, Quaternion rotation, float timeout, float confidence, float levelConfidence)
		{
			_trackerBoneTimer = timeout;
			_trackerDeltaTime = 0;
			trackerBindingBone = (int)trackerAttachedToBone;
			trackerPosition = position;
			trackerOrientation = rotation;
			TrackerConfidence = confidence;
			TrackerLevelConfidence = levelConfidence;
		}

		/// <summary>
		/// Restores the NoSensor sentinel, so HasTrackerAttached returns false and orientation
		/// correction stops. The smoothing velocity is also cleared so a new tracker starts from
		/// rest.
		/// </summary>
		public void ResetTracker()
		{
			trackerBindingBone = (int)LiveInput.MCUSensor.NoSensor;
			trackerPosition = Vector3.Zero;
			trackerOrientation = Quaternion.Identity;
			TrackerConfidence = 0;
			TrackerLevelConfidence = 0;
			_trackerBoneTimer = 0;
			_trackerDeltaTime = 0;
			_trackerOrientationCorrectionVelocity = 0f;
		}

		//preparing tracker bone variable for the live sim
		private SensorBodyModel.BodyModelParam GetLiveBodyModelParam(float deltaTime)
		{
			// Expiry example: with a timeout of 0.5 and 0.2 s frames, the third call makes the
			// accumulated time 0.6 > 0.5. ResetTracker then runs, so the fields copied below
			// already hold the cleared tracker.
			if(HasTrackerAttached())
			{
				_trackerDeltaTime += deltaTime;
				if (_trackerBoneTimer > 0 && _trackerDeltaTime > _trackerBoneTimer)
				{
					ResetTracker();
				}
			}

			// The live parameters use snapLocking false and the caller's delta time. Both feature
			// flags are read from settings on each call and default to true.
			_bodyModelParam.cogOffset = GetCenterOfMassOffset();
			_bodyModelParam.snapLocking = false;
			_bodyModelParam.trackerAttachedToBone = (HumanBodyBone)trackerBindingBone;
			_bodyModelParam.trackerBonePosition = trackerPosition;
			_bodyModelParam.trackerBoneRotation = trackerOrientation;
			_bodyModelParam.TrackerConfidence = TrackerConfidence;
			_bodyModelParam.TrackerLevelConfidence = TrackerLevelConfidence;
			_bodyModelParam.useKeys = true;
			_bodyModelParam.snapSpacing = SnapSpacingParamValue;
			_bodyModelParam.deltaTime = deltaTime;
			_bodyModelParam.leftFoot = footGaitAnalyzerComponent.IsLeftFootLocked();
			_bodyModelParam.rightFoot = footGaitAnalyzerComponent.IsRightFootLocked();
			_bodyModelParam.TrackerCorrectionValue = TrackerOrientationCorrection;
			_bodyModelParam.useSoftIK = Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionSoftIK", true);
			_bodyModelParam.useMultiSensor = Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionMultiSensor", true);

			return _bodyModelParam;
		}

		/// <summary>
		/// Difference between the Newton centre of mass and the hips world position. The hips bone
		/// must exist.
		/// </summary>
		private Vector3 GetCenterOfMassOffset()
		{
			return newtonComponent.GetCenterOfMass() - humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform.position;
		}

		/// <summary>
		/// Reset zeroes the correction, so the calibrated angle has to be assigned afterwards.
		/// </summary>
		internal void OnAfterCalibration(Vector3 offset, float angleOffset = 0)
		{
			Reset(offset);
			TrackerOrientationCorrection = angleOffset;
		}

		/// <summary>
		/// The inverse tracker rotation times the hips rotation gives the hips relative to the
		/// tracker. Its Euler Y is the yaw gap. hipsTransform must be non-null.
		/// </summary>
		internal float CalculateDiffAngle()
		{
			Quaternion hipsRotation = hipsTransform.modelRotation;
			Quaternion orientationDiff = trackerOrientation.Invert() * hipsRotation;
			float diffAngle = orientationDiff.ToEuler().Y; //If Z up, then we should use Z

			return diffAngle;
		}

		/// <summary>
		/// Moves the correction toward the target through a lagging velocity. Taking Lerp as a + (b
		/// - a)·t, with start 10, target 30, velocity 0 and deltaTime 0.1, the velocity becomes 2
		/// and the correction 10 + 2 × 0.1 = 10.2. Repeated calls close the gap gradually.
		/// </summary>
		internal void SetSmoothTrackerOrientationCorrection(float target, float deltaTime = 0.0333f)
		{
			//current
			float startAngle = TrackerOrientationCorrection;

			//getting difference between end and start angle
			//using NearestAngle, avoids 360 flip angle if the target is on the other degree side
			target = Mathf.NearestAngle(startAngle, target);

			//final difference
			float diffAngle = target - startAngle;

			//velocity slow interpolation so we dont get jittering only smooth curve value changes
			_trackerOrientationCorrectionVelocity = Mathf.Lerp(_trackerOrientationCorrectionVelocity, diffAngle, deltaTime);

			//actual correction setted to apply computations
			TrackerOrientationCorrection = startAngle + _trackerOrientationCorrectionVelocity * deltaTime;
		}

		/// <summary>
		/// Whenever correction is skipped, the velocity is zeroed so a later resume starts without
		/// leftover momentum.
		/// </summary>
		private void CalculateTrackerOrientationCorrection(LiveInput.SmartsuitProComponent smartsuitProComponent, float deltaTime)
		{
			if (!UseOrientationCorrection
				|| !HasTrackerAttached()
				|| TrackerConfidence == 0)
			{
				_trackerOrientationCorrectionVelocity = 0;
				return;
			}

			// Use hips sensor direction (raw) to calculate angle offset
			LiveInput.MCUSensorComponent hipSensorComponent = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHip);
			// Runs only when the left hip sensor reports a non-zero raw forward direction. The
			// target is the current correction plus the remaining yaw gap. Scaling time by
			// confidence slows low-confidence updates: dt 0.01 at confidence 0.5 becomes 0.005.
			if(hipSensorComponent.GetRawForwardDirection().LengthSquared() > 0 && trackerBindingBone >= 0)
			{
				float diffAngle = CalculateDiffAngle();
				float targetCorrectionAngle = TrackerOrientationCorrection + diffAngle;
				SetSmoothTrackerOrientationCorrection(targetCorrectionAngle, deltaTime * TrackerConfidence);

				// Draws the tracker yaw, hips yaw and correction as screen text on each frame
				// while the flag is on.
				if (ShowOrientationCorrectionDebug)
				{
					float trackerAngle = trackerOrientation.ToEuler().Y;
					float hipsAngle = hipsTransform.modelRotation.ToEuler().Y;
					float textSize = 0.033f;
					EntitiesGizmo.DrawText("", new System.Numerics.Vector2(310.5f, 75.0f), $"track Y: {trackerAngle:F2}", 1f, textSize);
					EntitiesGizmo.DrawText("", new System.Numerics.Vector2(310.5f, 92.0f), $"hips  Y: {hipsAngle:F2}", 1f, textSize);
					EntitiesGizmo.DrawText("", new System.Numerics.Vector2(310.5f, 110.5f), $"corr   : {TrackerOrientationCorrection:F2}", 1f, textSize);
				}
			}
		}

		/// <summary>
		/// The body model is not serialized, so it is recreated here with a zero offset after the
		/// base deserialization.
		/// </summary>
		public override void OnDeserialize()
		{
			base.OnDeserialize();
			Reset(Vector3.Zero);
		}

		/// <summary>
		/// Returns null when there is no body model. Action-local time is converted to seconds for
		/// the stored state.
		/// </summary>
		public SensorBodyModel.SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionLocalTime)
		{
			return bodymodel?.StoreRuntimeState(new Time(actionLocalTime.GetSeconds()));
		}

		/// <summary>
		/// Reset first creates a fresh model and zeroes the correction, and the saved runtime state
		/// is then loaded into that new model.
		/// </summary>
		public void RestoreSimulationState(SensorBodyModel.SensorBodyModelRuntimeData runtimeData, Vector3 offsetPosition)
		{
			Reset(offsetPosition);
			bodymodel.RestoreRuntimeState(runtimeData);
		}

		public void OnStartPostProcess(int startFrame, int totalFrames, SensorBodyModel.SensorBodyModelRuntimeData runtimeData, TimeAction action, Vector3 offset)
		{
			// Rejects a null action or a zero frame count before any state is touched.
			if (action == null || totalFrames == 0)
				throw new ArgumentNullException("[LocomotionComponent] start post processing is triggered on empty action!");

			_processingStartFrame = startFrame;

			// Unable to Reset entirely, due to the recording can be started anywhere
			// and current locomotion state will be expected.
			if(runtimeData != null)
			{
				RestoreSimulationState(runtimeData, offset);
			}
			else
			{
				Reset(offset);
			}
			// Layer use is switched off while the caches are rebuilt and switched back on at the
			// end of this method.
			bodyPositionPost.useLayers = false;
			leftFootIKPositionPost.useLayers = false;
			rightFootIKPositionPost.useLayers = false;

			// Get bone references in current gameobject hierarchy //
			_ikBody = new IKbody(humanoidComponent);
			// Gap counting for tracker drift restarts at frame 0 on each run.
			_lastGoodTrackerFrame = 0;

			// Allocation happens on the first run (_totalFrames is 0) or when the length changes.
			// Otherwise the existing curves are reused and refilled from _processingStartFrame.
			if (_totalFrames != totalFrames)
			{
				_totalFrames = totalFrames;
				_cacheBoneBody = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);
				_cacheBoneLeftLeg = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);
				_cacheBoneRightLeg = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);

				// Additive
				_cacheBoneLeftLegAdditive = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);
				_cacheBoneRightLegAdditive = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);

				bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneBody);

				InitializeKneePopFilterData(totalFrames);

				leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneLeftLeg);
				leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneLeftLegAdditive);

				rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneRightLeg);
				rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneRightLegAdditive);

				// Caching live values
				TimeLong frameTime = new TimeLong(1, SAMPLE_RATE);
				// Copies the recorded X/Y/Z curves of each property into the caches from frame 0.
				// A property that lacks any axis curve leaves its cache as allocated.
				ResampleFromFCurve(action, nameof(bodyPosition), _cacheBoneBody, 0, frameTime);
				ResampleFromFCurve(action, nameof(leftFootIKTargetPosition), _cacheBoneLeftLeg, 0, frameTime);
				ResampleFromFCurve(action, nameof(rightFootIKTargetPosition), _cacheBoneRightLeg, 0, frameTime);
				// The additive layers start at zero on every frame, so the foot-down corrections
				// added in OnFrame accumulate from zero.
				for (int f = 0; f < totalFrames; ++f)
				{
					_cacheBoneLeftLegAdditive.SetKey(f, frameTime * f, Vector3.Zero);
					_cacheBoneRightLegAdditive.SetKey(f, frameTime * f, Vector3.Zero);
				}

				// Lock flags are allocated fresh alongside the curves, sized [totalFrames, 2].
				_cacheIsLocked = new bool[totalFrames, NUMBER_OF_FEET];

				InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);
			}
			else
			{
				// On the reuse path, the filter helpers reallocate only on a size mismatch.
				// Otherwise they keep previous data and retrieve foot state for startFrame.
				InitializeKneePopFilterData(totalFrames);
				InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);

				// Caching live values
				TimeLong frameTime = new TimeLong(1, SAMPLE_RATE);
				// Only frames from the start frame onward are resampled. Earlier frames keep the
				// previous run's cached values.
				ResampleFromFCurve(action, nameof(bodyPosition), _cacheBoneBody, _processingStartFrame, frameTime);
				ResampleFromFCurve(action, nameof(leftFootIKTargetPosition), _cacheBoneLeftLeg, _processingStartFrame, frameTime);
				ResampleFromFCurve(action, nameof(rightFootIKTargetPosition), _cacheBoneRightLeg, _processingStartFrame, frameTime);
				for (int f = 0; f < totalFrames; ++f)
				{
					_cacheBoneLeftLegAdditive.SetKey(f, frameTime * f, Vector3.Zero);
					_cacheBoneRightLegAdditive.SetKey(f, frameTime * f, Vector3.Zero);
				}

				// Restore Additive
				if(_processingStartFrame > 0)
				{
					_cacheBoneLeftLegAdditive.RestoreFromBuffer(_processingStartFrame);
					_cacheBoneRightLegAdditive.RestoreFromBuffer(_processingStartFrame);
				}
			}

			bodyPositionPost.useLayers = true;
			leftFootIKPositionPost.useLayers = true;
			rightFootIKPositionPost.useLayers = true;
		}

		/// <summary>
		/// Reallocates the hip direction and twist curves only when they are missing or their key
		/// count differs. The knee angle curves are created later, in
		/// PostSmoothKneePopFilterCaching.
		/// </summary>
		private void InitializeKneePopFilterData(int totalFrames)
		{
			if (!KneePop_Filter)
				return;
			if(_cacheHipBoneDirection == null || _cacheHipBoneDirection.keyCount != totalFrames)
			{
				_cacheHipBoneDirection = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false);
				_cacheLeftLegTwist = FloatCurve.Sampled(totalFrames, TimeLong.zero, SAMPLE_RATE, false, FloatCurve.DEFAULT_MIN_KEY_DISTANCE);
				_cacheRightLegTwist = FloatCurve.Sampled(totalFrames, TimeLong.zero, SAMPLE_RATE, false, FloatCurve.DEFAULT_MIN_KEY_DISTANCE);
			}
		}

		/// <summary>
		/// Only the left filter is checked for allocation size. New filters take their snap spacing
		/// from the runtime data, or 0 without it, and are seeded with Update(true).
		/// </summary>
		private void InitializeFootIKFilterData(int startFrame, int totalFrames, SensorBodyModel.SensorBodyModelRuntimeData runtimeData)
		{
			if (!Foot_IK_Filter)
				return;
			if(_foot == null || !_foot[LEFT_FOOT_IK].IsAllocatedForNumberOfFrames(totalFrames))
			{
				_foot = new MonkeyFoot[NUMBER_OF_FEET];
				_foot[LEFT_FOOT_IK].Init(leftLegTransform, totalFrames, runtimeData?.param.snapSpacing ?? 0);
				_foot[RIGHT_FOOT_IK].Init(rightLegTransform, totalFrames, runtimeData?.param.snapSpacing ?? 0);

				_foot[LEFT_FOOT_IK].Update(true);
				_foot[RIGHT_FOOT_IK].Update(true);
			}
			else
			{
				// Reused filters restore their state for the run's start frame instead of being
				// reinitialized.
				_foot[LEFT_FOOT_IK].RetrieveRuntimeData(startFrame);
				_foot[RIGHT_FOOT_IK].RetrieveRuntimeData(startFrame);
			}
		}

		/// <summary>
		/// Processes one post-process frame in a fixed order: step the body model, cache the body
		/// and lock flags, sample the current feet, cache knee-pop data, then filter, snap and
		/// reach the feet, then apply the tracker drift catch-up.
		/// </summary>
		public void OnFrame(LiveInput.SmartsuitProComponent smartsuitProComponent, TimeLong time, int currentFrame)
		{
			Debug.Assert(currentFrame < _cacheIsLocked.Length, "Processing frame index MUST in range of allocated array");

			// The post-process parameters use a fixed 1/100 s step with snap locking and
			// kinematics enabled.
			bodymodel.Update(smartsuitProComponent, GetPostProcessBodyModelParam());
			bodyPosition = bodymodel.bodyPosition;
			_cacheBoneBody.SetKey(currentFrame, time, bodyPosition);

			_cacheIsLocked[currentFrame, LEFT_FOOT_IK] = footGaitAnalyzerComponent.IsLeftFootLocked();
			_cacheIsLocked[currentFrame, RIGHT_FOOT_IK] = footGaitAnalyzerComponent.IsRightFootLocked();

			// This local holds the hips' parent transform, the same space the live path uses for
			// foot targets.
			var hipTransform = hipsTransform.parent;

			// Foot positions are sampled before filtering. They serve as the snap reference and as
			// the raw output when the foot filter is off.
			Vector3 leftFootLastPosition = hipTransform.InverseTransformPoint(leftLegTransform.position);
			Vector3 rightFootLastPosition = hipTransform.InverseTransformPoint(rightLegTransform.position);

			if (KneePop_Filter)
			{
				// Only the left-side hip offset is stored. The right side uses it mirrored with a
				// negated sign.
				Vector3 hipAngleDir = hipTransform.InverseTransformVector(humanoidComponent.leftupperleg.entity.transform.position - hipsTransform.position);

				bodymodel.GetLegTwistAngles(out float leftLegTwist, out float rightLegTwist);

				_cacheHipBoneDirection.SetKey(currentFrame, time, hipAngleDir);

				// From frame 1 on, each twist is made continuous with the previous key so wrapped
				// angles do not jump. Frame 0 is stored as given.
				if (currentFrame > 0)
				{
					float previousLeftTwistAngle = _cacheLeftLegTwist.GetKeyValue(currentFrame - 1);
					float previousRightTwistAngle = _cacheRightLegTwist.GetKeyValue(currentFrame - 1);

					KinematicStatic.ContinuousAngleValue(ref previousLeftTwistAngle, ref leftLegTwist);
					KinematicStatic.ContinuousAngleValue(ref previousRightTwistAngle, ref rightLegTwist);
				}

				_cacheLeftLegTwist.SetKey(currentFrame, time, leftLegTwist);
				_cacheRightLegTwist.SetKey(currentFrame, time, rightLegTwist);
			}

			if (Foot_IK_Filter)
			{
				// Each foot receives its lock flag, then PreUpdate, then Update, which returns the
				// filtered position.
				_foot[LEFT_FOOT_IK].LockUpdate(currentFrame, _cacheIsLocked[currentFrame, LEFT_FOOT_IK]);
				_foot[RIGHT_FOOT_IK].LockUpdate(currentFrame, _cacheIsLocked[currentFrame, RIGHT_FOOT_IK]);

				_foot[LEFT_FOOT_IK].PreUpdate(currentFrame);
				_foot[RIGHT_FOOT_IK].PreUpdate(currentFrame);

				Vector3 left = _foot[LEFT_FOOT_IK].Update();
				Vector3 right = _foot[RIGHT_FOOT_IK].Update();

				// Shifts a locked foot's Y by whole multiples of the spacing toward the sampled
				// foot. With last Y 0.45, filtered Y 0.02 and spacing 0.2: 0.43 / 0.2 = 2.15,
				// rounded to 2, so +0.4 gives Y 0.42. With the 100 spacing used when snapping is
				// off, small offsets round to 0.
				if (SnapSpacingParamValue > 0f)
				{
					if (_cacheIsLocked[currentFrame, LEFT_FOOT_IK])
						left.Y += Mathf.RoundToInt((leftFootLastPosition.Y - left.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;
					if (_cacheIsLocked[currentFrame, RIGHT_FOOT_IK])
						right.Y += Mathf.RoundToInt((rightFootLastPosition.Y - right.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;
				}

				_cacheBoneLeftLeg.SetKey(currentFrame, time, left);
				_cacheBoneRightLeg.SetKey(currentFrame, time, right);

				// The two reach adjustments are merged: X and Z are averaged and the lower Y is
				// taken. For example, (0.1, -0.05, 0) and (0.3, 0.02, 0.2) give (0.2, -0.05, 0.1),
				// which is added to this frame's body key.
				Vector3 lfAfterReach = KinematicStatic.MoveToReach(_ikBody.LeftLeg, left);
				Vector3 rfAfterReach = KinematicStatic.MoveToReach(_ikBody.RightLeg, right);
				Vector3 bodyMove = new Vector3((lfAfterReach.X + rfAfterReach.X) * 0.5f, Mathf.Min(lfAfterReach.Y, rfAfterReach.Y), (lfAfterReach.Z + rfAfterReach.Z) * 0.5f);
				if (bodyMove.LengthSquared() > 0)
				{
					_cacheBoneBody.AddKeyValue(currentFrame, bodyMove);
				}

				//updating foot positions to be at the floor in case the foot go underground
				_foot[LEFT_FOOT_IK].UpdateFootDown(_cacheBoneLeftLeg, _cacheBoneLeftLegAdditive);
				// The foot-down step receives both the main and the additive curve of each foot.
				_foot[RIGHT_FOOT_IK].UpdateFootDown(_cacheBoneRightLeg, _cacheBoneRightLegAdditive);

				//in case we have a tracker attached we need to take care with gaps
				if (HasTrackerAttached())
				{
					// We ask if the last good Frame was longer ago than 5 seconds
					//and only make big movements when we have a missalignment among tracker and body above 0.2 m
					if (_lastGoodTrackerFrame + MINIMUM_FRAME_GAP_FOR_COIL_DRIFT < currentFrame
						&& bodymodel.TrackerErrorTarget.Magnitude() > GAP_FOR_COIL_DRIFT_THRESHOLD)
					{
						// Example: last good frame 100, current frame 650 > 600, error 0.3 > 0.2.
						// The body and both feet jump by the horizontal error, and the same amount
						// is spread back over frames 100 to 650. A frame that triggers this does
						// not count as good, because of the else-if.
						Vector3 errorMovementProjectedOnFloor = bodymodel.TrackerErrorTarget;
						errorMovementProjectedOnFloor.Y = 0;//but remain avoiding the height 

						//we do the huge movement on this frame to catch the new position in between bodymodel and trackerbindbone mispositioning
						bodymodel.Teleport(errorMovementProjectedOnFloor, true);
						_foot[LEFT_FOOT_IK].Teleport(errorMovementProjectedOnFloor);
						_foot[RIGHT_FOOT_IK].Teleport(errorMovementProjectedOnFloor);

						//since frame distance with the last good frame is bigger our drift has to be *per* movement using body and foot locks points
						DoFootLockedDrift(errorMovementProjectedOnFloor, _lastGoodTrackerFrame, currentFrame, _cacheBoneBody, _cacheBoneLeftLeg, _cacheBoneRightLeg, _cacheIsLocked);
					}
					else if (TrackerConfidence > TRACKER_CONFIDENCE_FOR_GOOD_FRAME)
					{
						//we just update the frame if we DO HAVE a tracker with higher confidence.
						_lastGoodTrackerFrame = currentFrame;
					}
				}
			}
			else
			{
				// Without the foot filter, the raw sampled foot positions are cached as they are.
				_cacheBoneLeftLeg.SetKey(currentFrame, time, leftFootLastPosition);
				_cacheBoneRightLeg.SetKey(currentFrame, time, rightFootLastPosition);
			}
		}

		/// <summary>
		/// Turns the cached frames into final curves. It buffers the additive data, bakes each
		/// animatable, then runs locking, reach clamping, smoothing and knee caching on the baked
		/// curves, and finally hands them to the scene component.
		/// </summary>
		public void OnEndPostProcess(TimeAction sceneLayerAction, TimeAction postProcessLayerAction, bool isCompleted)
		{
			// Obtain recorded data for Additive before bake layers,
			// Because additive layer will be cleared when bake.
			_cacheBoneLeftLegAdditive.StoreBuffer();
			_cacheBoneRightLegAdditive.StoreBuffer();

			// The steps below modify the BAKED layer curves returned here.
			BakeLayerOptions options = new BakeLayerOptions();
			bodyPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, options);
			leftFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, options);
			rightFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, options);

			var bodyPositionPostCurve = bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
			var leftFootIKPositionPostCurve = leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
			var rightFootIKPositionPostCurve = rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);

			// Path names given to the baked curves.
			bodyPositionPostCurve.SetPath("Body Position");
			leftFootIKPositionPostCurve.SetPath("Left Leg Position");
			rightFootIKPositionPostCurve.SetPath("Right Leg Position");

			// STEP 1 - Post Locking

			PostSmoothLocking(0, leftFootIKPositionPostCurve, rightFootIKPositionPostCurve, bodyPositionPostCurve, _cacheIsLocked, true);

			// STEP 2 - Post IK Reach
			PostIKReachFilter(bodyPositionPostCurve, leftFootIKPositionPostCurve, rightFootIKPositionPostCurve, _cacheHipBoneDirection);

			// STEP 3 - Post Smooth
			SmoothFCurveFilter filter = new SmoothFCurveFilter
			{
				feather = 2
			};

			// Both feet get light smoothing (feather 2), and the body gets a heavier feather of 8.
			filter.Filter(leftFootIKPositionPostCurve.values);
			filter.Filter(rightFootIKPositionPostCurve.values);

			filter.feather = 8; // heavy filter on body bone
			filter.Filter(bodyPositionPostCurve.values);

			// STEP 4 - Post Data Caching
			PostSmoothKneePopFilterCaching();

			// This must come after knee caching, because the handoff also passes the knee and
			// twist caches.
			PostProcessCompleteOverwriteAnimationKeys(sceneLayerAction, postProcessLayerAction);
		}

		/// <summary>
		/// Only the additive buffers are saved. The other caches stay allocated, so an
		/// OnStartPostProcess with the same frame count reuses them.
		/// </summary>
		public void OnPostProcessInterrupted()
		{
			// Leave buffer for additive layer
			_cacheBoneLeftLegAdditive.StoreBuffer();
			_cacheBoneRightLegAdditive.StoreBuffer();
		}

		/// <summary>
		/// Drops every cache and layer. Setting _totalFrames to 0 forces full reallocation on the
		/// next OnStartPostProcess.
		/// </summary>
		private void CleanUpAfterPostProcessing()
		{
			_cacheBoneBody = null;
			_cacheBoneLeftLeg = null;
			_cacheBoneRightLeg = null;
			_cacheBoneLeftLegAdditive = null;
			_cacheBoneRightLegAdditive = null;
			bodyPositionPost.ClearLayers();
			leftFootIKPositionPost.ClearLayers();
			rightFootIKPositionPost.ClearLayers();

			_cacheIsLocked = null;
			_cacheHipBoneDirection = null;
			_cacheLeftLegTwist = null;
			_cacheRightLegTwist = null;
			_cacheLeftKneeAngles = null;
			_cacheRightKneeAngles = null;

			_totalFrames = 0;
			_foot = null;
		}

		//I do not use FCurves in the postprocessing for locomotion because of being so tight base data
		internal void CacheKey(int currentFrame, TimeLong time, Vector3 hip, Vector3 leftfoot, Vector3 rightfoot, bool leftlock, bool rightlock)
		{
			// Writes one frame directly into the caches. OnStartPostProcess must already have
			// allocated them for that frame index.
			_cacheBoneLeftLeg.SetKey(currentFrame, time, leftfoot);
			_cacheBoneRightLeg.SetKey(currentFrame, time, rightfoot);
			_cacheBoneBody.SetKey(currentFrame, time, hip);
			_cacheIsLocked[currentFrame, LEFT_FOOT_IK] = leftlock;
			_cacheIsLocked[currentFrame, RIGHT_FOOT_IK] = rightlock;
		}

		/// <summary>
		///		This is an special case. We felt the natural animation using IKs is to unstable for the player
		///		and we want to overwrite the bone values so x, y and z values conforms that safe setups be in an standard
		///		no noisy or displaying conflictive values. 
		/// </summary>
		private void PostProcessCompleteOverwriteAnimationKeys(TimeAction sceneLayerAction, TimeAction postProcessLayerAction)
		{
			// Looks up the locomotion component targeted by the scene action's first animatable.
			// Without a scene action or such a component, nothing is handed over.
			if(sceneLayerAction != null && sceneLayerAction.animatables[0].TryGetTargetEntityComponentWithInterface<LocomotionComponent>(out LocomotionComponent locomotionScene))
			{
				locomotionScene.AssignPostProcessCurvesFromLocomotion(postProcessLayerAction, this);
			}
		}

		/// <summary>
		/// Runs on the scene-side component. Its own animatables are cleared and receive the
		/// post-process component's baked curves as MAIN layers. The post-process action is then
		/// emptied and refilled with those curves and the available knee and twist caches.
		/// </summary>
		private void AssignPostProcessCurvesFromLocomotion(TimeAction postProcessLayerAction, LocomotionComponent postProcessLocomotion)
		{
			bodyPositionPost.ClearLayers();
			leftFootIKPositionPost.ClearLayers();
			rightFootIKPositionPost.ClearLayers();

			bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion.bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));
			leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));
			rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));

			bodyPositionPost.SetLayersDirty();
			leftFootIKPositionPost.SetLayersDirty();
			rightFootIKPositionPost.SetLayersDirty();

			bodyPositionPost.useLayers = true;
			leftFootIKPositionPost.useLayers = true;
			rightFootIKPositionPost.useLayers = true;

			// Knee and twist caches are passed to the layers as they are. Only the FCurve
			// additions below skip null caches.
			leftLegAnglePost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion._cacheLeftKneeAngles);

			rightLegAnglePost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion._cacheRightKneeAngles);

			leftLegTwistPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion._cacheLeftLegTwist);
			rightLegTwistPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, postProcessLocomotion._cacheRightLegTwist);

			leftLegAnglePost.SetLayersDirty();
			rightLegAnglePost.SetLayersDirty();
			leftLegTwistPost.SetLayersDirty();
			rightLegTwistPost.SetLayersDirty();

			// Every curve is removed before the new set is added, so no curves from earlier runs
			// remain.
			postProcessLayerAction.RemoveAllFCurves();

			postProcessLayerAction.AddFCurve(nameof(bodyPositionPost), postProcessLocomotion.bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));
			postProcessLayerAction.AddFCurve(nameof(leftFootIKPositionPost), postProcessLocomotion.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));
			postProcessLayerAction.AddFCurve(nameof(rightFootIKPositionPost), postProcessLocomotion.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED));

			if (postProcessLocomotion._cacheLeftKneeAngles != null)
			{
				postProcessLayerAction.AddFCurve("cacheLeftKneeAngles", postProcessLocomotion._cacheLeftKneeAngles);
			}

			if (postProcessLocomotion._cacheRightKneeAngles != null)
			{
				postProcessLayerAction.AddFCurve("cacheRightKneeAngles", postProcessLocomotion._cacheRightKneeAngles);
			}

			if (postProcessLocomotion._cacheLeftLegTwist != null)
			{
				postProcessLayerAction.AddFCurve("cacheLeftLegTwist", postProcessLocomotion._cacheLeftLegTwist);
			}

			if (postProcessLocomotion._cacheRightLegTwist != null)
			{
				postProcessLayerAction.AddFCurve("cacheRightLegTwist", postProcessLocomotion._cacheRightLegTwist);
			}
		}

		/// <summary>
		/// Scans each foot's lock flags backward. When it reaches the last frame of a lock, it
		/// ramps the frames up to the next lock's first frame by an offset growing from 0 to nearly
		/// the jump into that lock. The body gets the same ramp shifted by one frame. Example: a
		/// lock ending at 4 and the next starting at 10, with key 9 = 0.30 and key 10 = 0.20: key 9
		/// gets -0.10 × 5/6.
		/// </summary>
		private static void PostSmoothLocking(
			int startFrame,
			Vector3Curve boneLeftLeg,
			Vector3Curve boneRightLeg,
			Vector3Curve boneBody,
			bool[,] cacheIsLocked,
			bool postSmooth = true)
		{
			if (!postSmooth)
				return;

			for (int footIndex = 0; footIndex < NUMBER_OF_FEET; footIndex++)
			{
				Vector3Curve bone = footIndex == 0 ? boneLeftLeg : boneRightLeg;
				int totalFrames = bone.keyCount;
				// When no later lock exists, the ramp target defaults to the second-to-last frame.
				int lockStart = totalFrames - 2;

				// A foot is skipped when it has fewer than two keys or when its key count does not
				// match the lock array's frame count.
				if (totalFrames < 2 || totalFrames != cacheIsLocked.GetLength(0))
					continue;

				bool prevLocked = cacheIsLocked[totalFrames - 1, footIndex];
				for (int f = totalFrames - 1; f > startFrame; --f)
				{
					bool curLocked = cacheIsLocked[f, footIndex];
					// Stepping backward, an unlocked frame followed by a locked one marks f + 1 as
					// the next lock's first frame, capped at totalFrames - 2.
					if (!curLocked && prevLocked)
					{
						lockStart = Math.Min(f + 1, totalFrames - 2);
					}
					if (curLocked && !prevLocked)
					{
						int lockEnd = f;

						Vector3 footStart = bone.GetKeyValue(lockStart - 1);
						Vector3 footLock = bone.GetKeyValue(lockStart);
						Vector3 footDiff = footStart - footLock;

						Vector3 bodyStart = boneBody.GetKeyValue(lockStart);
						Vector3 bodyLock = boneBody.GetKeyValue(lockStart + 1);
						Vector3 bodyDiff = bodyStart - bodyLock;

						for (int x = lockEnd; x < lockStart; x++)
						{
							float l = Mathf.InverseLerp(lockEnd, lockStart, x);
							bone.AddKeyValue(x, -footDiff * l);
							// The body ramp is written one frame later and never touches the final
							// key.
							if (x + 1 < totalFrames - 1)
							{
								boneBody.AddKeyValue(x + 1, -bodyDiff * l);
							}
						}
					}
					prevLocked = curLocked;
				}
			}
		}

		/// <summary>
		/// Adds a linear share of amount from framestart to frameend, clipped to the curve.
		/// Example: frames 100 to 200 with amount (0.4, 0, 0) give frame 150 an offset of 0.2.
		/// </summary>
		private void DoDrift(Vector3 amount, int framestart, int frameend, Vector3Curve curve)
		{
			long total = (frameend - framestart);
			int start = Mathf.Max(framestart, 0);
			int finish = Mathf.Min(frameend + 1, curve.keyCount);
			for (int f = start; f < finish; f++)
			{
				float percent = 1.0f / total * (f - framestart);
				var drift = amount * percent;
				curve.AddKeyValue(f, drift);
			}
		}

		//this is for making big drifts per each foot lock amoung start and end : swings the body and it's foots only on feet that have movement
		private void DoFootLockedDrift(Vector3 amount, int framestart, int frameend, Vector3Curve body, Vector3Curve leftfoot, Vector3Curve rightfoot, bool[,] footlocked)
		{
			// total is the full span length used for the percentages, while start and finish clip
			// the loop to valid keys.
			long total = (frameend - framestart);
			int start = Mathf.Max(framestart, 0);
			int finish = Mathf.Min(frameend + 1, body.keyCount);

			List<int> leftFootChange = new List<int>();
			List<int> rightFootChange = new List<int>();

			// Records each toggle of each foot's lock flag, plus start when already locked.
			// Consecutive pairs in a list then bound locked spans, from the lock frame to the
			// unlock frame.
			bool left = footlocked[start, 0];
			bool right = footlocked[start, 1];

			if (left) leftFootChange.Add(start);
			if (right) rightFootChange.Add(start);

			for (int f = start + 1; f < finish; f++)
			{
				if (footlocked[f, 0] != left)
				{
					left = !left;
					leftFootChange.Add(f);
				}

				if (footlocked[f, 1] != right)
				{
					right = !right;
					rightFootChange.Add(f);
				}
			}

			//left foot distribution with offset due to the body being moved by movement due to last good frame to the newer
			FloatCurve leftFootPercent = new FloatCurve(rightFootChange.Count, CurveKeyType.SMALL, true);

			// Both ends of a locked span get the percentage of its midpoint, so a planted foot
			// keeps a constant drift share and moves only between locks. Example: span 100 to 600
			// with a lock from 200 to 300 gives 0.3 at both keys. The final key is 1.0.
			for (int f = 1; f < leftFootChange.Count; f += 2)
			{
				var keyBefore = leftFootChange[f - 1];
				var keyAfter = leftFootChange[f];
				var middle = (keyBefore + keyAfter) / 2;
				float evalTime = 1.0f / total * (middle - framestart);
				leftFootPercent.AddKey(new TimeLong(keyBefore), evalTime);
				leftFootPercent.AddKey(new TimeLong(keyAfter), evalTime);
			}

			leftFootPercent.AddKey(new TimeLong(finish), 1.0f);

			//right foot distribution with offset due to the body being moved by movement due to last good frame to the newer
			FloatCurve rightFootPercent = new FloatCurve(rightFootChange.Count, CurveKeyType.SMALL, true);

			for (int f = 1; f < rightFootChange.Count; f += 2)
			{
				var keyBefore = rightFootChange[f - 1];
				var keyAfter = rightFootChange[f];
				var middle = (keyBefore + keyAfter) / 2;
				float evalTime = 1.0f / total * (middle - framestart);
				rightFootPercent.AddKey(new TimeLong(keyBefore), evalTime);
				rightFootPercent.AddKey(new TimeLong(keyAfter), evalTime);
			}

			rightFootPercent.AddKey(new TimeLong(finish), 1.0f);


			// Each foot drifts by its own evaluated share, and the body by their average. For
			// example, shares of 0.3 and 0.5 move the body by 0.4 × amount.
			for (int f = start; f < finish; f++)
			{
				float percentLeft = leftFootPercent.Evaluate(new TimeLong(f));
				float percentRight = rightFootPercent.Evaluate(new TimeLong(f));

				var bodyDrift = amount * ((percentLeft + percentRight) / 2);

				var leftFootDrift = amount * percentLeft;
				var rightFootDrift = amount * percentRight;

				body.AddKeyValue(f, bodyDrift);
				leftfoot.AddKeyValue(f, leftFootDrift);
				rightfoot.AddKeyValue(f, rightFootDrift);
			}
		}

		/// <summary>
		/// Per frame, builds each leg vector from its hip joint (body ± hip direction) to its foot.
		/// A leg longer than the summed segment lengths pulls the body toward that foot by the
		/// excess: a 1.0 leg with 0.9 reach moves the body 0.1. Checks alternate between legs up to
		/// 10 times and stop once the other leg is within reach.
		/// </summary>
		private void PostIKReachFilter(Vector3Curve boneBody, Vector3Curve boneLeftLeg, Vector3Curve boneRightLeg, Vector3Curve hipDirection)
		{
			LegSegmentLengths(out float upperlegLength, out float lowerlegLength);

			float legsLength = upperlegLength + lowerlegLength;
			float legsLengthSqr = legsLength * legsLength;

			if (hipDirection == null)
				return;

			// All four curves must describe the same frames. A mismatch throws instead of pairing
			// wrong frames.
			if ((boneBody.keyCount != hipDirection.keyCount)
				|| (boneBody.keyCount != boneLeftLeg.keyCount)
				|| (boneBody.keyCount != boneRightLeg.keyCount))
			{
				throw new InvalidOperationException($"Key Count out of sync {boneBody.keyCount}/{hipDirection.keyCount}/{boneLeftLeg.keyCount}/{boneRightLeg.keyCount}");
			}

			Vector3 b = Vector3.Zero;
			Vector3 hipDir = Vector3.Zero;
			Vector3 lf = Vector3.Zero;
			Vector3 rg = Vector3.Zero;
			Vector3 lflg = Vector3.Zero;
			Vector3 rflg = Vector3.Zero;
			Vector3[] leg = new Vector3[NUMBER_OF_FEET];
			for (int f = 0; f < boneBody.keyCount; f++)
			{
				boneBody.GetKeyValue(ref b, f, false);
				hipDirection.GetKeyValue(ref hipDir, f, false);
				boneLeftLeg.GetKeyValue(ref lf, f, false);
				boneRightLeg.GetKeyValue(ref rg, f, false);

				lflg.X = lf.X - b.X - hipDir.X;
				lflg.Y = lf.Y - b.Y - hipDir.Y;
				lflg.Z = lf.Z - b.Z - hipDir.Z;

				rflg.X = rg.X - b.X + hipDir.X;
				rflg.Y = rg.Y - b.Y + hipDir.Y;
				rflg.Z = rg.Z - b.Z + hipDir.Z;

				leg[0] = lflg;
				leg[1] = rflg;

				int footIndex = 0;
				// footIndex is incremented before use, so the checks begin with the right leg
				// (index 1) and then alternate.
				for (int a = 0; a < 10; a++)
				{
					footIndex = (footIndex + 1) % NUMBER_OF_FEET;
					int footIndexOther = (footIndex + 1) % NUMBER_OF_FEET;
					if (leg[footIndex].LengthSquared() > legsLengthSqr)
					{
						float diff = (float) Math.Sqrt(leg[footIndex].LengthSquared()) - legsLength;
						Vector3 displacement = Vector3.Normalize(leg[footIndex]) * diff;
						// After moving the body, both leg vectors are recomputed so the next check
						// sees the shortened leg.
						b += displacement;

						lflg.X = lf.X - b.X - hipDir.X;
						lflg.Y = lf.Y - b.Y - hipDir.Y;
						lflg.Z = lf.Z - b.Z - hipDir.Z;

						rflg.X = rg.X - b.X + hipDir.X;
						rflg.Y = rg.Y - b.Y + hipDir.Y;
						rflg.Z = rg.Z - b.Z + hipDir.Z;

						leg[0] = lflg;
						leg[1] = rflg;
					}
					else if (leg[footIndexOther].LengthSquared() < legsLengthSqr)
					{
						break;
					}
				}

				boneBody.SetKeyValue(f, ref b);
			}
		}

		/// <summary>
		/// Measures the left leg's current world bone positions. Both legs are treated as having
		/// these lengths.
		/// </summary>
		private void LegSegmentLengths(out float upperLegLength, out float lowerLegLength)
		{
			var upperleg = humanoidComponent.leftupperleg.entity.transform.position;
			var lowerleg = humanoidComponent.leftlowerleg.entity.transform.position;
			var foot = humanoidComponent.leftfoot.entity.transform.position;
			upperLegLength = (lowerleg - upperleg).Length();
			lowerLegLength = (foot - lowerleg).Length();
		}

		/// <summary>
		/// Computes per-frame knee angles from the baked curves. The distance from the hip joint
		/// (hips ± hip direction) to the foot and the two segment lengths form a triangle, and the
		/// X of TrianglesFromLengths is stored. The knee curves are then smoothed with feather 2
		/// and the twist curves with feather 8.
		/// </summary>
		private void PostSmoothKneePopFilterCaching()
		{
			if (!KneePop_Filter)
				return;

			Vector3Curve bodyPositionPostCurve = bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
			Vector3Curve leftFootIKPositionPostCurve = leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
			Vector3Curve rightFootIKPositionPostCurve = rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);

			if (_cacheHipBoneDirection == null)
				return;

			if (bodyPositionPostCurve == null
				|| leftFootIKPositionPostCurve == null
				|| rightFootIKPositionPostCurve == null)
				return;

			LegSegmentLengths(out float upperleglength, out float lowerleglength);

			// -- Knee Determination Post Caching --//
			_cacheLeftKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE, false, FloatCurve.DEFAULT_MIN_KEY_DISTANCE);
			_cacheRightKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE, false, FloatCurve.DEFAULT_MIN_KEY_DISTANCE);

			for (int i = 0; i < NUMBER_OF_FEET; ++i)
			{
				FloatCurve angleCache = i == 0 ? _cacheLeftKneeAngles : _cacheRightKneeAngles;
				Vector3Curve footPositionPostCurve = i == 0 ? leftFootIKPositionPostCurve : rightFootIKPositionPostCurve;

				// Adds the stored left hip offset for the left leg and subtracts it for the right,
				// mirroring the hip joint.
				float directionCalibration = i == 0 ? 1.0f : -1.0f;
				for (int f = 0; f < bodyPositionPostCurve.keyCount; ++f)
				{
					TimeLong time = bodyPositionPostCurve.GetKeyTime(f);
					Vector3 hipPosition = bodyPositionPostCurve.GetKeyValue(f);
					Vector3 angleDirection = _cacheHipBoneDirection.GetKeyValue(f);
					Vector3 upperLegPosition = hipPosition + angleDirection * directionCalibration;
					Vector3 lowerLegPosition = footPositionPostCurve.GetKeyValue(f);
					float lengthLegs = (lowerLegPosition - upperLegPosition).Length();
					float kneeAngle = KinematicStatic.TrianglesFromLengths(
						lengthLegs,
						upperleglength,
						lowerleglength).X;
					angleCache.SetKey(f, time, kneeAngle);
				}
			}

			var filter = new SmoothFCurveFilter
			{
				feather = 2
			};

			filter.Filter(_cacheLeftKneeAngles);
			filter.Filter(_cacheRightKneeAngles);

			filter.feather = 8;
			filter.Filter(_cacheLeftLegTwist);
			filter.Filter(_cacheRightLegTwist);
		}

		/// <summary>
		/// Finds the action's float curves for the member's X, Y and Z paths. If any is missing, it
		/// returns without writing. Otherwise it samples them at i/100 s from startFrame to the
		/// curve end; frame 250 reads 2.5 s.
		/// </summary>
		private void ResampleFromFCurve(TimeAction action, string attribute, Vector3Curve vector3Curve, int startFrame, TimeLong frameTime)
		{
			var animatableComponent = entity.GetComponent<AnimatableComponent>();

			var offsetRef = animatableComponent.GetPathForAnimationMemberInComponent(this, attribute, "X");
			FloatCurve curveX = action.GetFCurve(action.targetReferenceKey, offsetRef.ToString()) as FloatCurve;

			offsetRef = animatableComponent.GetPathForAnimationMemberInComponent(this, attribute, "Y");
			FloatCurve curveY = action.GetFCurve(action.targetReferenceKey, offsetRef.ToString()) as FloatCurve;

			offsetRef = animatableComponent.GetPathForAnimationMemberInComponent(this, attribute, "Z");
			FloatCurve curveZ = action.GetFCurve(action.targetReferenceKey, offsetRef.ToString()) as FloatCurve;

			if (curveX == null || curveY == null || curveZ == null)
				return;

			for (int i = startFrame; i < vector3Curve.keyCount; i++)
			{
				TimeLong keyTime = frameTime * i;
				Vector3 position = new Vector3();
				position.X = curveX.Evaluate(keyTime);
				position.Y = curveY.Evaluate(keyTime);
				position.Z = curveZ.Evaluate(keyTime);
				vector3Curve.SetKey(i, keyTime, position);
			}
		}

		/// <summary>
		/// Unlike the live builder, this creates a new object per call, enables snap locking and
		/// kinematics, uses a fixed 1/100 s step and does not handle the tracker timeout.
		/// </summary>
		private SensorBodyModel.BodyModelParam GetPostProcessBodyModelParam()
		{
			return new SensorBodyModel.BodyModelParam
			{
				cogOffset = GetCenterOfMassOffset(),
				snapLocking = true,
				trackerAttachedToBone = (HumanBodyBone)trackerBindingBone,
				trackerBonePosition = trackerPosition,
				trackerBoneRotation = trackerOrientation,
				TrackerConfidence = TrackerConfidence,
				TrackerCorrectionValue = TrackerOrientationCorrection,
				TrackerLevelConfidence = TrackerLevelConfidence,
				useKeys = true,
				applyKinematic = true,
				snapSpacing = SnapSpacingParamValue,
				deltaTime = 1 / (float) SAMPLE_RATE,
				leftFoot = footGaitAnalyzerComponent.IsLeftFootLocked(),
				rightFoot = footGaitAnalyzerComponent.IsRightFootLocked(),
				useSoftIK = Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionSoftIK", true),
				useMultiSensor = Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionMultiSensor", true)
			};
		}

		public void OnGizmoDraw(bool entityIsSelected)
		{
			if (ShowTracker)
			{
				// Converts the tracker position from entity space to world space.
				Vector3 hips = entity.transform.TransformPoint(trackerPosition);

				if (TrackerConfidence > 0)
				{
					Quaternion rot = entity.transform.rotation * trackerOrientation;


					// Blends from dark grey toward magenta by confidence, so 0.5 gives the
					// midpoint colour. The hips collider mesh is drawn when one exists, otherwise
					// a 0.1 sphere.
					Color color = Color.Lerp(Color.darkgrey, Color.magenta, TrackerConfidence);
					MeshColliderComponent mesh = hipsTransform.entity.GetComponent<MeshColliderComponent>();

					if (mesh != null)
					{
						mesh.DrawWireMesh(hips, rot, color);
					}
					else
					{
						EntitiesGizmo.DrawSphere("", hips, rot, 0.1f, color );
					}
				}
				else
				{
					// With zero confidence no tracker shape is drawn, and the velocity ray starts
					// at the hips instead.
					hips = hipsTransform.position;
				}

				// The body model velocity is rotated into world space by the entity's rotation.
				// bodymodel must be non-null here.
				EntitiesGizmo.DrawRay("locomotion velocity", hips, entity.transform.rotation.MultiplyWithVector(bodymodel.bodyVelocity), Color.green);
			}
		}
	}
}
