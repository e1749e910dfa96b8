/*
 * Runs a body-capture suit as a live action. Hub frames come in through InputDataReceived and go
 * to SolverAddFrame. On first use that builds a private solver copy of the suit in its own World,
 * and once both an internal and a paired Newton exist it starts a background solver thread.
 * SolverLoop swaps the buffer's queues, records frames while a recording runs, and queues them in
 * an interpolator. It then runs fixed substeps, each merging one smoothed frame into the solver
 * suit and calling SolveSmartsuitPro. That call runs the suit constraint, the simulations and the
 * locomotion constraint on the internal Newton, then copies its pose to the paired Newton.
 * Recording start and stop are handed between the caller and the solver thread through wait
 * handles, and calibration found on the solver suit is copied back to the original device.
 */
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Pipeline;
using Entities.Persistence;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.CommandApiTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using IWorld = Entities.Persistence.IWorld;
using static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitProNewtonRelations;

namespace Entities.Animation.Actions
{
	/// <summary>
	/// Serialized with MessagePack; almost all runtime state is IgnoreMember, so Deserialize
	/// rebuilds the internal Newton, the pairing listener, the hub buffer registration and the
	/// solver curves after loading.
	/// </summary>
	[MessagePackObject]
	public class SmartsuitProLiveAction : BodyCaptureLiveAction, ISimulationAction, IDisposable, ISmartsuitProInputDevice, IInputDevice, IMessagePackSerializationCallbackReceiver
	{

		/// <summary>
		/// Sampling rate given to the recording curves when there is no solver suit component to
		/// report its hardware rate.
		/// </summary>
		const float DEFAULT_FALLBACK_SAMPLING_RATE = 100f;
		/// <summary>
		/// While false, PerformAutoCalibration returns on its first test, before touching the
		/// paired Newton or checking any pose.
		/// </summary>
		const bool AUTO_CALIBRATION = false;
		/// <summary>
		/// Seconds the calibration pose must be held without a break before auto calibration fires.
		/// </summary>
		const double AUTO_CALIBRATION_TIME = 2d;

		/// <summary>
		/// Shared across all instances and created lazily by either MergeInputFrameDirect overload
		/// on first use.
		/// </summary>
		[IgnoreMember] static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitProFrameToWorldUpdater s_converter = null;

		/// <summary>
		/// True because this action solves on its own background thread in SolverLoop.
		/// </summary>
		[IgnoreMember]
		public override bool hasOwnSolver => true;

        /// <summary>
        /// True so DirectDataAssignment is used to evaluate the remaining constraints onto the
        /// paired Newton.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => true;

        /// <summary>
        /// The same literal key is passed for the suit in the constructor's constraint setup and in
        /// StartRecording.
        /// </summary>
        [IgnoreMember]
        public override string targetReferenceKey { get; } = "SmartSuitPro";

		/// <summary>
		/// Read from the original device's suit component; false when there is no such component.
		/// </summary>
		[IgnoreMember]
		public bool IsSmartsuitPro2 { 
			get 
			{
				return this.GetLiveInputComponent<SmartsuitProComponent>()?.IsSmartsuitPro2 ?? false; 
			} 
		}

        /// <summary>
        /// Read from the original device's suit component; false when there is no such component.
        /// </summary>
        [IgnoreMember]
        public bool IsGloveReadySuit 
		{
            get
            {
                return this.GetLiveInputComponent<SmartsuitProComponent>()?.IsGloveReadySuit ?? false;
            }
        }

        /// <summary>
        /// Returns the internal Newton the solver poses; null after KillSolver.
        /// </summary>
        public NewtonComponent GetLiveNewton() { return liveNewtonReference.component; }

		/// <summary>
		/// Null until the first hub batch creates the solver suit, and again after
		/// FreeSolverSSPEntities.
		/// </summary>
		public override Entity GetSolverLiveEntity() => solverSSPRootEntity;

        /// <summary>
        /// Internal Newton built by PrepareLiveNewton; the solver moves it and SolveSmartsuitPro
        /// copies its pose onto the paired Newton.
        /// </summary>
        [IgnoreMember]
		public readonly ComponentReference<NewtonComponent> liveNewtonReference = new ComponentReference<NewtonComponent>();
		/// <summary>
		/// Set by auto calibration or on deserialize; once true, PerformAutoCalibration returns at
		/// once.
		/// </summary>
		[IgnoreMember]
		private bool _isCalibrated = false;
		/// <summary>
		/// Countdown for the held pose, reduced by each substep's delta and restored to the full
		/// time whenever the pose breaks.
		/// </summary>
		[IgnoreMember]
		private TimeLong _calibrationTimeOut = new TimeLong(AUTO_CALIBRATION_TIME);
		/// <summary>
		/// A new unset event is created for each recording; StartRecording sets it last, and the
		/// solver thread waits on it (up to START_RECORDING_WAIT_TIME) before changing the
		/// recording phase.
		/// </summary>
		[IgnoreMember]
		private ManualResetEventSlim _recordingReadyEvent = null;
		/// <summary>
		/// True while the paired Newton is an unpaired ghost; PlaySimulations then does nothing.
		/// </summary>
		[IgnoreMember]
		private bool _isSimulationPaused;

		#region Budget Planning :START

		/// <summary>
		/// Substep periods for the interpolator; DoSolverSteps uses 0.005 s in boost mode and 0.01
		/// s otherwise.
		/// </summary>
		private static TimeLong SOLVER_TIMESTEP_100 = new TimeLong(seconds: 0.01);
		private static TimeLong SOLVER_TIMESTEP_150 = new TimeLong(seconds: 0.0066);
		private static TimeLong SOLVER_TIMESTEP_200 = new TimeLong(seconds: 0.005);

		/// <summary>
		/// When true, SolverLoop reviews the skip levels after each batch processed outside a
		/// recording.
		/// </summary>
		[IgnoreMember]
		public bool isBudgetPlanningEnable 
		{
			get;
			set;
		} = true;

		/// <summary>
		/// Budget level from 0 to 4, stepped by ReviewCurrentFrameBudget; higher levels skip more
		/// solves or packets.
		/// </summary>
		[IgnoreMember]
		public int currentBudgetPlan 
		{
			get;
			private set;
		} = 0;

		/// <summary>
		/// Counts reviews in a row over or under budget; the plan changes only once this passes
		/// HARDWARE_FREQUENCY_FULL, and then the counter restarts at zero.
		/// </summary>
		[IgnoreMember]private int currentPlanChangeCounter = 0;

		/// <summary>
		/// Target rates for plans 0 to 3; the FRAME_BUDGET constants below are their periods.
		/// </summary>
		public const int HARDWARE_FREQUENCY_FULL = 100;
		public const int HARDWARE_FREQUENCY_HALF = 60;
		public const int HARDWARE_FREQUENCY_QUATER = 45;
		public const int HARDWARE_FREQUENCY_LOWEST = 30;

		/// <summary>
		/// Per-frame time allowed at each plan: 0.01 s, about 0.0167 s, about 0.0222 s and about
		/// 0.0333 s.
		/// </summary>
		public const float FRAME_BUDGET_FULL = 1.0f / HARDWARE_FREQUENCY_FULL;
		public const float FRAME_BUDGET_HALF = 1.0f / HARDWARE_FREQUENCY_HALF;
		public const float FRAME_BUDGET_QUATER = 1.0f / HARDWARE_FREQUENCY_QUATER;
		public const float FRAME_BUDGET_LOWEST = 1.0f / HARDWARE_FREQUENCY_LOWEST;

		/// <summary>
		/// Cleared in ReviewCurrentFrameBudget when the plan climbs past 3.
		/// </summary>
		[IgnoreMember]
		public bool solveInRealTime
		{
			get;
			private set;
		} = true;

		#endregion

		#region Live Newton Functions

		/// <summary>
		/// Key for the internal Newton's animatable; InitializeSolverSSPEntities inserts it only
		/// into the solver's private list, and ResolveDependencies removes any saved reference
		/// under it.
		/// </summary>
		public const string LIVE_NEWTON_KEY = "LiveNewton";

	    #endregion

		/// <summary>
		/// Hub buffer the solver drains; set by SolverAddFrame or Deserialize, and set to null when
		/// SolverLoop finishes draining.
		/// </summary>
		[IgnoreMember]
        public SmartsuitProFrameBuffer inputBuffer
        {
            get;
            private set;
        } = null;

		/// <summary>
		/// Keeps SolverLoop running; KillSolver clears it, and SolverLoop clears it when a Newton
		/// goes missing. After that the loop drains what is left and exits.
		/// </summary>
		[IgnoreMember] private bool _isProcessing = true;
        /// <summary>
        /// A new thread is started only when this is null or the previous thread has exited.
        /// </summary>
        [IgnoreMember] private Thread _solverThread = null;

		/// <summary>
		/// Signalled for each incoming batch so the solver wakes before its 10 ms poll ends.
		/// </summary>
		[IgnoreMember] private readonly AutoResetEvent _dataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the solver when it has no input left; SolverWait blocks on it so shutdown and
        /// stopping don't overlap a solve in progress.
        /// </summary>
        [IgnoreMember] private readonly AutoResetEvent _emptyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the solver thread after it switches the phase to NoRecording; RecordingFinishWait
        /// blocks on it.
        /// </summary>
        [IgnoreMember] private readonly AutoResetEvent _recordingEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by ForceSolverRecordingStop; the solver thread clears it when it carries out the
        /// stop, either during a batch or while idle.
        /// </summary>
        [IgnoreMember] private bool _forceRecordingStop = false;
        /// <summary>
        /// Private World holding only the solver suit, so the solver's writes stay off the original
        /// device entity.
        /// </summary>
        [IgnoreMember] private World _solverSSPWorld = null;
		[IgnoreMember] public Entity solverSSPRootEntity { get; private set; } = null;
        [IgnoreMember] private SmartsuitProComponent _solverSSPComponent = null;
		[IgnoreMember] public AnimatableComponent solverSSPAnimatable { get; private set; } = null;
        /// <summary>
        /// Suit component of the device paired with the Newton. UpdatePairedSSPComponent looks it
        /// up lazily, and it is cleared whenever a Newton is paired.
        /// </summary>
        [IgnoreMember] private SmartsuitProComponent _pairedSSPComponent = null;

		/// <summary>
		/// Solver's reference list: the action's animatables with the internal Newton inserted at
		/// index 1 and the live target entry replaced by the solver suit.
		/// </summary>
		[IgnoreMember] private BaseAnimatableReference[] _solverAnimatables = null;
		[IgnoreMember] private AnimatableReference _solverSSPReference = null;

        /// <summary>
        /// Milliseconds the solver thread waits for StartRecording to finish before it moves on
        /// anyway.
        /// </summary>
        private const int START_RECORDING_WAIT_TIME = 1500;

		/// <summary>
		/// When above zero, a packet is processed only if _packetCounter is a multiple of dataSkip;
		/// for example, 2 keeps packets 2, 4 and 6.
		/// </summary>
		[IgnoreMember]
		public int dataSkip = 0;

        /// <summary>
        /// When above zero, a substep solves only when _emulationCounter is a multiple of it; for
        /// example, 4 solves on one count in four.
        /// </summary>
        [IgnoreMember]
        public int emulationSkip = 0;

		[IgnoreMember] private int _packetCounter = 0;
        [IgnoreMember] private int _emulationCounter = 0;

		/// <summary>
		/// Measures time spent in SolveSmartsuitPro; GetSolveOperationTimeInfo reports it and
		/// ResetTimers clears it.
		/// </summary>
		[IgnoreMember]
		public OperationTimeTracker solveTotalTime
		{
			get;
		} = new OperationTimeTracker();

		/// <summary>
		/// Locomotion simulation state taken at StartRecording, handed to the actor clip when the
		/// recording goes into a layer, then dropped.
		/// </summary>
		[IgnoreMember] private SensorBodyModel.SensorBodyModelRuntimeData _sensorBodyModelRuntimeData;
		/// <summary>
		/// Hip position of the internal Newton at recording start, captured together with the
		/// simulation state.
		/// </summary>
		[IgnoreMember] private Vector3 _simulationBodyModelPosition;

		/// <summary>
		/// Used by MessagePack; it only sets the logger, and Deserialize restores the rest.
		/// </summary>
		[SerializationConstructor]
		private SmartsuitProLiveAction()
		{
			_logger = Logger.GetLogger<SmartsuitProLiveAction>();
		}

        /// <summary>
        /// Points the target reference at the suit, listens for pairing changes and builds the
        /// internal Newton; the suit constraint is set up only when the device reports at least one
        /// sensor.
        /// </summary>
        public SmartsuitProLiveAction(string name, string deviceID, AnimatableComponent smartsuitProAnimatableComponent)
            : base(name, deviceID, pluginID: -1663953704, logger: Logger.GetLogger<SmartsuitProLiveAction>())
		{
			liveTargetReference.component = smartsuitProAnimatableComponent;
			AddNewtonReferenceListeners();
			PrepareLiveNewton();
            // With a null animatable the count is null, and null > 0 is false, so no constraint is
            // created.
            if (smartsuitProAnimatableComponent?.entity.GetComponent<SmartsuitProComponent>().GetSensorCount() > 0)
            {
                InitializePairingSmartsuitProConstraint(this, MAIN_TARGET_REFERENCE_KEY, LIVE_NEWTON_KEY, "SmartSuitPro");
            }
        }

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// A deserialized product ID of 0 is replaced with the same plugin ID the constructor
        /// passes.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (this.ProductID == 0)
            {
                ProductID = -1663953704;
            }
        }

        /// <summary>
        /// Calibrates the solver suit against the internal Newton, then copies the result onto the
        /// original device's suit component so both hold the same values; returns early before the
        /// solver suit exists.
        /// </summary>
        public void Calibrate(List<object> bundledCommands, CommandAPICalibrationInput calibrationInput)
        {
			if (liveNewtonReference.component == null || solverSSPRootEntity == null)
				return;

			var sspComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
			CalibrateSmartsuitProToNewton(sspComponent, liveNewtonReference.component);

			// Copy calibrations to original device.
			SyncSmartsuitProComponentCalibrations(sspComponent, liveTargetReference.component.entity.GetComponentInChildren<SmartsuitProComponent>());
		}

		/// <summary>
		/// Keys each solver MCU's calibration offset and raw forward direction into the target
		/// action under the live target key, clearing earlier keys, so a recording carries the
		/// calibration in effect when it starts.
		/// </summary>
		public void AddCalibrationKeys(TimeAction targetAction, List<object> bundledCommands)
		{
			if (liveNewtonReference.component == null || solverSSPRootEntity == null)
				return;
			
			SmartsuitProComponent sspComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
			foreach (var mcuComponent in sspComponent.GetAllMCUComponents())
			{
				targetAction.ClearAndKeyProperty(newValue: mcuComponent.calibrationOffset, component: mcuComponent, referenceKey: liveTargetReferenceKey, propertyName: "calibrationOffset", bundledCommands: bundledCommands);
				targetAction.ClearAndKeyProperty(newValue: mcuComponent.GetRawForwardDirection(), component: mcuComponent, referenceKey: liveTargetReferenceKey, propertyName: "forwardDirection", bundledCommands: bundledCommands);
			}
			
			// Wait for frame cache so when calibration is recorded; it won't create live frame cache yet until
			// calibration is over.
			WaitForPreparingFrameCache();
		}

		/// <summary>
		/// Fires Calibrate after the hip, both feet and both hands are sensor-locked on the paired
		/// Newton and IsCalibrationPose has held for AUTO_CALIBRATION_TIME. The tests
		/// short-circuit, so the lock checks never run while AUTO_CALIBRATION is false or after
		/// calibration.
		/// </summary>
		private void PerformAutoCalibration(TimeLong deltaTime)
		{
			if (AUTO_CALIBRATION == false || IsCalibratedManually()
                || pairedNewtonReference.component
                    .IsSensorBoneLocked(NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType.LeftHip)) == false
                || pairedNewtonReference.component
                    .IsSensorBoneLocked(NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType.LeftFoot)) == false
				|| pairedNewtonReference.component
				    .IsSensorBoneLocked(NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType.RightFoot)) == false
				|| pairedNewtonReference.component
				    .IsSensorBoneLocked(NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType.LeftHand)) == false
				|| pairedNewtonReference.component
				    .IsSensorBoneLocked(NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType.RightHand)) == false)
				return;
			if (IsCalibrationPose())
			{
				// Worked example: with 0.01 s substeps, the 2 s countdown reaches zero after 200
				// pose steps in a row; one step out of pose restores it.
				_calibrationTimeOut -= deltaTime;
				if (_calibrationTimeOut <= TimeLong.zero)
				{
					_isCalibrated = true;
					_logger.Information("[Smartsuit Live Action Skeletal Auto Calibration] finished with calibration pose " + string.Join(",", name));
					CommandAPICalibrationInput input = new CommandAPICalibrationInput();
					Calibrate(null, input);
				}
			}
			else
			{
				_calibrationTimeOut = new TimeLong(AUTO_CALIBRATION_TIME);
			}
		}
		
		private bool IsCalibratedManually() => _isCalibrated;

		/// <summary>
		/// Checks the solver suit and the internal Newton. Each of the five sensors must read a
		/// squared acceleration of at most 5, the two hip-to-foot distances must differ by at most
		/// 0.15, and the foot IK targets must be within 0.30 of each other. Returns false while
		/// either Newton or the solver suit is missing.
		/// </summary>
		private bool IsCalibrationPose()
		{
			if (liveNewtonReference.component == null || pairedNewtonReference.component == null ||
                solverSSPRootEntity == null)
				return false;
			SmartsuitProComponent sspComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
			float leftHipVelocitySquareMagnitude = sspComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHip)
				.acceleration.LengthSquared();
			float leftFootVelocitySquareMagnitude = sspComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftFoot)
				.acceleration.LengthSquared();
			float rightFootVelocitySquareMagnitude = sspComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightFoot)
				.acceleration.LengthSquared();
			float leftHandVelocitySquaredMagnitude = sspComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHand)
				.acceleration.LengthSquared();
			float rightHandVelocitySquaredMagnitude = sspComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightHand)
				.acceleration.LengthSquared();
			if (leftHipVelocitySquareMagnitude > 5 || leftFootVelocitySquareMagnitude > 5 ||
			    rightFootVelocitySquareMagnitude > 5 || leftHandVelocitySquaredMagnitude > 5 ||
			    rightHandVelocitySquaredMagnitude > 5)
				//actor must be static
			{
				return false;
			}
			HumanoidComponent humanoidComponent = liveNewtonReference.component.humanoidComponent;
			Vector3 hipPos = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform.position;
			Vector3 leftFootPos = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftFoot).transform.position;
			Vector3 rightFootPos = humanoidComponent.GetBoneEntity(HumanBodyBone.RightFoot).transform.position;
			Vector3 leftIkPos = liveNewtonReference.component.locomotionComponent.leftFootIKTargetPosition;
			Vector3 rightIkPos = liveNewtonReference.component.locomotionComponent.rightFootIKTargetPosition;
			// Worked example: hip-to-left-foot 0.92 and hip-to-right-foot 0.85 differ by 0.07,
			// which is within 0.15.
			float footsDisBalance = Math.Abs(Vector3.Distance(hipPos, leftFootPos) -
			                                 Vector3.Distance(hipPos, rightFootPos));
			float feetDis = Math.Abs(Vector3.Distance(leftIkPos, rightIkPos));
			if (footsDisBalance > 0.15f || feetDis > 0.30)
				//two foot location must be roughly horizontal
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs once per solver substep: the auto calibration check, then gait analysis and
		/// locomotion on the internal Newton with the solver suit as input. It does nothing while
		/// the paired Newton is a ghost or the solver suit is missing.
		/// </summary>
		public void PlaySimulations(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time, TimeLong deltaTime, bool localRecording)
		{
			if (liveNewtonReference.component == null || solverSSPRootEntity == null || _isSimulationPaused)
				return;
			PerformAutoCalibration(deltaTime);
			SmartsuitProComponent
				sspComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>(); // Should not be null
			PlayBipedGaitAnalyzer(liveNewtonReference.component, sspComponent, time, localRecording);
			PlayLocomotion(liveNewtonReference.component, sspComponent, time, deltaTime, localRecording);
		}

		/// <summary>
		/// Updates foot contact analysis from the suit; during a local recording at a non-negative
		/// time it also keys the foot-lock curves into the recording cache. Does nothing without a
		/// gait analyzer.
		/// </summary>
		private void PlayBipedGaitAnalyzer(NewtonComponent newtonComponent, SmartsuitProComponent smartsuitProComponent, TimeLong time,
			bool localRecording)
		{
			if (newtonComponent.footGaitAnalyzerComponent == null) return;
			newtonComponent.footGaitAnalyzerComponent.PlaybackTimeless(smartsuitProComponent);
			if (localRecording && time >= TimeLong.zero)
				((SmartsuitProFrameCache)recordingFrameCache).KeyFootLockCurves(time, newtonComponent,
					USE_CONST_KEY_REDUCER);
		}

		/// <summary>
		/// Takes the snap settings from curves evaluated at time zero, steps locomotion by
		/// deltaTime, and feeds its tracker orientation correction back to the solver suit as
		/// forward correction; locomotion is keyed only while recording locally.
		/// </summary>
		private void PlayLocomotion(NewtonComponent newtonComponent, SmartsuitProComponent smartsuitProComponent, TimeLong time, TimeLong deltaTime,
			bool localRecording)
		{
			if (newtonComponent.locomotionComponent == null)
			{
				_logger.Information("locomotionComponent is missing");
				return;
			}
			// A missing curve, or one that isn't a FloatCurve, leaves the current setting
			// unchanged.
			if (TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, "!.LocomotionComponent.SnapSpacing", out var fCurve0) &&
			    fCurve0 is FloatCurve fCurve)
			{
				newtonComponent.locomotionComponent.SnapSpacing = fCurve.Evaluate(TimeLong.zero);
			}
			if (TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, "!.LocomotionComponent.UseSnapSpacing", out var fCurve2) &&
			    fCurve2 is FloatCurve curve2)
			{
				newtonComponent.locomotionComponent.UseSnapSpacing = curve2.EvaluateBool(TimeLong.zero);
			}
			
			newtonComponent.locomotionComponent.PlaybackTimeless(smartsuitProComponent, deltaTime);
			smartsuitProComponent.ForwardDirectionCorrection = newtonComponent.locomotionComponent.TrackerOrientationCorrection;
			if (localRecording && time >= TimeLong.zero)
				((SmartsuitProFrameCache)recordingFrameCache).KeyLocomotion(time, newtonComponent, USE_CONST_KEY_REDUCER);
		}

        /// <summary>
        /// Creates a new unset ready event before the base prepares, so this recording's waits on
        /// the solver thread block until StartRecording completes.
        /// </summary>
        public override void PrepareToStartRecording(long systemTimeStamp)
		{
			if (_solverThread == null)
			{
				_logger.Warning("we are about to start recording, but solver thread is not running yet, do we have pairing?!");
			}
			_recordingReadyEvent = new ManualResetEventSlim(false);
			base.PrepareToStartRecording(systemTimeStamp);

			// Ensuring Live Action creates Tracker curves if they are asked. This is less likely to happen since Tracker locomotion is locked
			// after calibration and does not need extra recording of those.
			SmartsuitProFrameCache recordingCache = (SmartsuitProFrameCache)recordingFrameCache;
			// Any mismatch between tracker attachment and the cache's sampled tracker curves calls
			// CreateTrackerCurves, with the same options used when the cache was prepared.
			if (GetLiveNewton().locomotionComponent.HasTrackerAttached() != recordingCache.AreTrackerCurvesSampled)
			{
				AddCurveToActionOptions options = new AddCurveToActionOptions()
				{
					animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
					liveAction = this,
					recordingAction = recordingAction,
					component = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>(),
					samplingRate = _solverSSPComponent?.GetHardwareRate() ?? DEFAULT_FALLBACK_SAMPLING_RATE,
				};
				recordingCache.CreateTrackerCurves(options);
			}
		}

		/// <summary>
		/// Builds the recording action and cache only once both Newtons and the solver suit exist;
		/// curves are sampled at the solver suit's hardware rate, or at the fallback rate.
		/// </summary>
		protected override void PrepareRecordingFrameCacheInternal()
        {
            if (HasNewtons() == false)
                return;
            if (solverSSPRootEntity == null)
                return;

            CreateRecordingAction();

			//Setup the struct frame state buffer to store local wrangled data without polluting live.
			recordingAction.animatables[0].SetTarget(pairedNewtonReference.component.animatableComponent);
			recordingAction.AddReference(liveTargetReferenceKey, liveTargetReference.component);

			// The cache reads from the internal Newton and the solver suit, not from the original
			// device.
			recordingFrameCache = new SmartsuitProFrameCache(GetLiveNewton(), _solverSSPComponent);
            AddCurveToActionOptions options = new AddCurveToActionOptions()
            {
	            animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
	            liveAction = this,
	            recordingAction = recordingAction,
	            component = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>(),
	            samplingRate = _solverSSPComponent?.GetHardwareRate() ?? DEFAULT_FALLBACK_SAMPLING_RATE,
            };

            recordingFrameCache.TryPrepareRecordingCurvesCache(options);
        }

        /// <summary>
        /// After the base starts, points the recording action's suit and locomotion constraints at
        /// component paths, keys calibration, and stores the locomotion state and hip position;
        /// only then is the solver thread released.
        /// </summary>
        public override bool StartRecording(TimeLong timeStamp)
        {
            if (base.StartRecording(timeStamp) == false)
                return false;

			SmartsuitProConstraint sspConstraint = recordingAction.GetFirstConstraintByType<SmartsuitProConstraint>();
			string 
				liveNewtonPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent)),
				liveSSPComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartsuitProComponent));
			sspConstraint.SetComponentReference(liveNewtonPath, MAIN_TARGET_REFERENCE_KEY);
			sspConstraint.SetComponentReference(1, liveSSPComponentPath, "SmartSuitPro");

			LocomotionConstraint locomotionConstraint = recordingAction.GetFirstConstraintByType<LocomotionConstraint>();
			locomotionConstraint.SetComponentReference(liveNewtonPath, MAIN_TARGET_REFERENCE_KEY);
			
            if (solverSSPRootEntity != null)
            {
                AddCalibrationKeys(recordingAction, null);
            }

            // Keys and resets are now handled by Newton Component.
            var locomotionComponent = GetLiveNewton().locomotionComponent;
            // Record LocomotionComponent simulation parameters of this recording.
            _sensorBodyModelRuntimeData = locomotionComponent.StoreSimulationState(TimeLong.zero);
            // Since this is about to record, locomotionComponent is on zero position of recording.
            _simulationBodyModelPosition = GetLiveNewton().humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform.position;

            // Comes last: the solver thread may be blocked on this event, and once released it
            // records frames against the keys and state stored above.
            _recordingReadyEvent.Set();
            return true;
        }

        /// <summary>
        /// Waits for the solver to go idle, then up to 5 s for it to end the recording. If it is
        /// still recording, forces a stop and waits up to 2 s more. If no frame was recorded, the
        /// cache is rebuilt and the solver suit's current state is recorded at time zero.
        /// </summary>
        public override void StopRecording()
        {
            SolverWait();
            RecordingFinishWait(5000);
            if (isRecording)
            {
                ForceSolverRecordingStop();
                RecordingFinishWait(2000);
            }
            if (recordingFrameCache.AreCurvesEmpty())
            {
                PrepareRecordingFrameCache();
                _logger.Warning("[Smartsuit Live Action " + name + "] didn't receive any of hardware packets during recording");
                if (solverSSPRootEntity != null)
                {
                    recordingFrameCache.RecordComponent(solverSSPRootEntity, TimeLong.zero); 
                }
            }
            base.StopRecording();
        }

		/// <summary>
		/// Moves the recording into the layer action: clones constraints, copies the Newton's
		/// foot-lock curves, migrates curves up to the recording length, and adds shortcuts for the
		/// left (blue) and right (green) foot-lock curves.
		/// </summary>
		public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip, BaseTimeActionLayer layer, TimeAction newLayerAction, TimeLong recordingLength)
        {
            newLayerAction.CloneConstraints(recordingAction);

            newLayerAction.AddReference(referenceKey: liveTargetReferenceKey, defaultTarget: liveTargetReference.component);
            
            NewtonComponent newtonComponent = pairedNewtonReference.component;
            newtonComponent.CopyFootLocksCurves(recordingAction, false, true);
            newLayerAction.MigrateCurves(recordingAction.fCurves, recordingLength);
            
            AnimatablePaths.AnimatablePath leftFootLockPath = newtonComponent.footGaitAnalyzerComponent.GetLeftFootLockedPath(newtonComponent.animatableComponent);
            AnimatablePaths.AnimatablePath rightFootLockPath = newtonComponent.footGaitAnalyzerComponent.GetRightFootLockedPath(newtonComponent.animatableComponent);
            layer.curveShortcuts.Add(new CurveReference("Left Foot", MAIN_TARGET_REFERENCE_KEY, leftFootLockPath.ToString(), Color.blue));
            layer.curveShortcuts.Add(new CurveReference("Right Foot", MAIN_TARGET_REFERENCE_KEY, rightFootLockPath.ToString(), Color.green));

            // Handed over once: the stored state moves to the clip and the field is cleared.
            actorClip.sensorBodyModelRuntimeData = _sensorBodyModelRuntimeData;
            _sensorBodyModelRuntimeData = null;
        }

        /// <summary>
        /// Rebuilds what serialization skips: the paired reference, the listener, a new internal
        /// Newton, the hub buffer registration and a first curve pass. The action is marked
        /// calibrated, so auto calibration doesn't run on loaded actions.
        /// </summary>
        public override void Deserialize(IWorld.IWorldOfEntities world)
        {
            base.Deserialize(world);
            pairedNewtonReference.Deserialize(world);
	        AddNewtonReferenceListeners();
            PrepareLiveNewton();
            _isCalibrated = true;
            // An empty device ID registers no buffer, so inputBuffer stays null until frames
            // arrive through InputDataReceived.
            if (deviceID.Length > 0)
            {
                inputBuffer = (world as World).RegisterHubFrameBuffer<SmartsuitProFrameBuffer>(-1663953704, deviceID);
            }
            SolverDeserialize();
        }

	    private void AddNewtonReferenceListeners()
	    {
		    pairedNewtonReference.onValueChange += PairedNewtonReferenceOnValueChange;
	    }

	    private void RemoveNewtonReferenceListeners()
	    {
		    pairedNewtonReference.onValueChange -= PairedNewtonReferenceOnValueChange;
	    }

		/// <summary>
		/// Re-wires on pairing changes. On unpairing, it detaches the profile handler from the
		/// Newton behind the main target reference and clears that reference. On pairing, it points
		/// the main target at the new Newton's animatable, subscribes to profile changes, copies
		/// bone lengths to the internal Newton and resets it to the origin.
		/// </summary>
		private void PairedNewtonReferenceOnValueChange(object sender, NewtonComponent newton)
		{
			#region Re-wire callbacks

			if (newton == null)
			{
				BaseAnimatableReference animatableReference = FindReference(MAIN_TARGET_REFERENCE_KEY);
				if (animatableReference != null && animatableReference.target.component != null)
				{
					NewtonComponent previousNewton = animatableReference.target.component.entity.GetComponent<NewtonComponent>();
					if (previousNewton.actorProfileComponent != null)
					{
						previousNewton.actorProfileComponent.onApplyProfileToSkeleton -=
							OnPairedNewtonApplyProfileToSkeletonEvent;
					}
					animatableReference.SetTarget(null);
				}
			}
			else
			{
				AnimatableComponent animatableComponent = newton?.animatableComponent;
				if (animatableComponent != null)
				{
					FindReference(MAIN_TARGET_REFERENCE_KEY).target.component = animatableComponent;
				}
				else
				{
					_logger.Information("Animatable was not found with Newton: {newtonName}", newton.FriendlyName);
				}

				if (newton?.actorProfileComponent != null)
				{
					newton.actorProfileComponent.onApplyProfileToSkeleton += OnPairedNewtonApplyProfileToSkeletonEvent;
				}

				#endregion
				
				if (pairedNewtonReference.component != null && liveNewtonReference.component != null)
				{
					newton?.actorProfileComponent?.CopyLengthsToNewton(liveNewtonReference.component);

					// Pairing occured OR previous connection was lost. Reset position if body
					// tracking was live.
					liveNewtonReference.component.ResetPosition(new Vector3(0, 0, 0));
				}

				// Makes UpdatePairedSSPComponent search again under the new pairing.
				_pairedSSPComponent = null;
			}
		}

		/// <summary>
		/// Keeps the internal Newton's bone lengths in step each time the paired actor profile is
		/// applied to its skeleton.
		/// </summary>
		private void OnPairedNewtonApplyProfileToSkeletonEvent(object sender, Entity e)
		{
			ActorProfileComponent profile = (ActorProfileComponent) sender;
			if (profile != null && liveNewtonReference.component != null)
			{
				profile.CopyLengthsToNewton(liveNewtonReference.component);
			}
		}

		public override void Dispose()
		{
            KillSolver();
            RemoveNewtonReferenceListeners();
        }

        /// <summary>
        /// The internal Newton is rebuilt on load and goes only into the solver's own list, so a
        /// saved reference under its key is removed.
        /// </summary>
        public override void ResolveDependencies(IWorld.IWorldOfEntities world)
        {
            base.ResolveDependencies(world);

            if (FindReference(LIVE_NEWTON_KEY) != null)
            {
                RemoveReference(LIVE_NEWTON_KEY);
            }
           
        }

		public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
		{}
		
		/// <summary>
		/// Stores the Newton and pauses simulation if it is an unpaired ghost. Locomotion, toe bend
		/// and retargeting stay active only for a real Newton, and treadmill is always off. Finally
		/// it appends the property path, then the Newton's GUID, to the bundled commands.
		/// </summary>
		public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2, BaseClip clip, BaseLiveInputComponent liveInputComponent, NewtonComponent newtonComponent, List<object> bundledCommands)
        {
			pairedNewtonReference.component = newtonComponent;
	        _isSimulationPaused = newtonComponent.IsUnpairedLiveInputGhost();

			// Always disable Locomotion Constraint when target Newton is ghost.
			var locomotionConstraint = this.GetFirstConstraintByType<LocomotionConstraint>();
			if (locomotionConstraint != null)
			{
				locomotionConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}

			// Always disable Treadmill Constraint.
			var treadmillConstraint = this.GetFirstConstraintByType<TreadmillConstraint>();
			if (treadmillConstraint != null)
			{
				treadmillConstraint.isConstraintActive = false;
			}

			// Always disable Toe Bend Constraint when target Newton is ghost.
			var toeBendConstraint = this.GetFirstConstraintByType<ToeBendConstraint>();
			if (toeBendConstraint != null)
			{
				toeBendConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}

			// Always disable Humanoid Retargeting Constraint when target Newton is ghost.
			var retargetingConstraint = this.GetFirstConstraintByType<HumanoidRetargetingConstraint>();
			if (retargetingConstraint != null)
			{
				retargetingConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}

			bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedNewtonReference)));
            bundledCommands.Add(new string[1] { newtonComponent.guid.ToString() });
		}

        #region Solver Methods

        /// <summary>
        /// Only drops references; the caller must make sure the solver thread is no longer using
        /// them.
        /// </summary>
        private void FreeSolverSSPEntities()
        {
            _solverSSPWorld = null;
            solverSSPRootEntity = null;
	        solverSSPAnimatable = null;

			_solverAnimatables = null;
			_solverSSPReference = null;
        }

      /// <summary>
      /// Loads a new Newton world and takes its first root entity as the internal Newton; each call
      /// replaces the previous one in liveNewtonReference.
      /// </summary>
      public void PrepareLiveNewton()
        {
			World newtonWorld = EntityFactory.LoadNewtonWorld(false);
			Entity newtonEntity = newtonWorld.RootEntities[0];
			newtonEntity.Rename("liveNewton");

			liveNewtonReference.component = newtonEntity.GetComponentInChildren<NewtonComponent>();
		}

        /// <summary>
        /// Order matters: block input first so SolverAddFrame and TryToRunSolver can't restart the
        /// thread, clear _isProcessing so SolverLoop ends after draining, wait up to 500 ms for
        /// idle, then release the Newton, the solver suit and the recording cache.
        /// </summary>
        private void KillSolver()
        {
            shouldBlockInputSolveProcessing = true;
            _isProcessing = false;
            SolverWait();

            if (liveNewtonReference.component != null)
            {
                liveNewtonReference.component = null;
            }
            FreeSolverSSPEntities();
            FreeRecordingFrameCache();
        }

        /// <summary>
        /// Copies calibration from the original device to the solver suit and builds the solver
        /// list. For example, [A, B, S] becomes [A, LiveNewton, B, S], then the entry keyed as the
        /// live target is swapped for the solver suit. Fails with fewer than two animatables, or
        /// when no entry has that key.
        /// </summary>
        internal bool InitializeSolverSSPEntities()
        {
            _solverSSPComponent = solverSSPRootEntity.GetComponent<SmartsuitProComponent>();

            SmartsuitProComponent comp = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>();
            _solverSSPComponent.CopyCalibrationValuesFrom(comp);

            if (animatables.Count <= 1)
            {
                _logger.Error("SmartsuitProLiveAction doesn't have an expected list of animatables!");
                return false;
            }

            _solverAnimatables = new BaseAnimatableReference[animatables.Count + 1];
            _solverAnimatables[0] = animatables[0];
            _solverAnimatables[1] = new AnimatableReferenceKey(LIVE_NEWTON_KEY, liveNewtonReference.component.animatableComponent);
            for (int i = 1; i < animatables.Count; i++)
            {
                _solverAnimatables[i + 1] = animatables[i];
            }
            
            _solverSSPReference = new AnimatableReference(liveTargetReferenceKey, solverSSPAnimatable);
            int sspRefIndex = Array.FindIndex(_solverAnimatables, e => e.GetKey() == liveTargetReferenceKey);
            if (sspRefIndex < 0)
            {
                _logger.Error("SmartsuitProLiveAction animatables doesn't have reference to solver SSP!");
                return false;
            }
            _solverAnimatables[sspRefIndex] = _solverSSPReference;

            return true;
        }

        /// <summary>
        /// This will be called from the before cycle actions yield point.
        /// It is important that we don't do anything but get a packet here.
        /// </summary>
        /// <param name="sensorHubFrameBuffer"></param>
        public override bool InputDataReceived(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            // Be sure to be in recording phase if liveTargetReference.component triggers OnWorldSetDirty in recording phase.
            base.InputDataReceived(sensorHubFrameBuffer);
            // The hub buffer passed here is the one the solver thread later drains.
            SolverAddFrame(sensorHubFrameBuffer as SmartsuitProFrameBuffer);

            // When the receiver isn't live, OnUpdateFromLatestLiveFrame also runs immediately on
            // this thread, besides the call after each solver batch.
            if (IsDataReceiverLive() == false)
            {
                OnUpdateFromLatestLiveFrame();
            }
            return true;
        }

        // The hub's frames (here) and the pairing (TryToRunSolver) come on different threads: each
        // checks for a running solver thread and starts one, so the check and start go one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SolverAddFrame(SmartsuitProFrameBuffer sensorHubFrameBuffer)
        {
            // Lock data receiving when we are about to delete SolverWorld.
            if (shouldBlockInputSolveProcessing)
                return;

            // The start-up path runs only while no solver is running. The solver suit is built
            // once, from the first batch, even before pairing; the thread starts only when both
            // Newtons exist.
            if (!_isProcessing || _solverThread == null || !_solverThread.IsAlive)
            {
                // Initial input data for SmartsuitProSimulationSearcher to use.
                if (solverSSPRootEntity == null)
                {
                    // The return value is ignored; on failure solverSSPRootEntity is null again,
                    // so the next batch retries.
                    CreateInternalSSPEntitiesForSolver(sensorHubFrameBuffer);
                    inputBuffer = sensorHubFrameBuffer;
                }

                // Make sure that there are paired newton character 
                if (HasNewtons())
                {
                    inputBuffer = sensorHubFrameBuffer;
                    _isProcessing = true;
                    if (_solverThread == null || !_solverThread.IsAlive)
                    {
                        // A background thread does not keep the process alive on exit.
                        _solverThread = new Thread(() => { SolverLoop(); });
                        _solverThread.IsBackground = true;
                        _solverThread.Start();
                    }
                }
            }

            // Resets the empty signal before waking the solver, so a SolverWait that starts after
            // this blocks until the batch is solved rather than returning on an old signal.
            _emptyEvent.Reset();
            _dataEvent.Set();
        }

        /// <summary>
        /// Builds the solver suit from the newest frame: named from the suit ID plus "Paired", made
        /// root of a new World and filled by the frame-to-world updater. If initialization fails,
        /// all solver references are cleared and false is returned.
        /// </summary>
        private bool CreateInternalSSPEntitiesForSolver(SmartsuitProFrameBuffer sensorHubFrameBuffer)
        {
            var lastSsFrame = sensorHubFrameBuffer.GetLatestLiveFrameTyped();
            string suitProductID = lastSsFrame.UserProductID;
            string solverSPSName = SmartsuitProFrameToWorldUpdater.ConvertSuitIDToSuitName(suitProductID) + "Paired";
            solverSSPRootEntity = EntityFactory.CreateAnimatableEntityWithTransform(solverSPSName);
            _solverSSPWorld = new World(true);
            _solverSSPWorld.AddEntityAsRoot(solverSSPRootEntity);

            SmartsuitProFrameToWorldUpdater updater = new SmartsuitProFrameToWorldUpdater();
            updater.UpdateFrameToWorld(solverSSPRootEntity, lastSsFrame, null);

            solverSSPAnimatable = solverSSPRootEntity.GetComponentInChildren<AnimatableComponent>();
            _solverSSPComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
            if (!InitializeSolverSSPEntities())
            {
                FreeSolverSSPEntities();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the solver from the pairing side once both Newtons, the solver suit and an input
        /// buffer exist; Synchronized locks on this instance, which SolverAddFrame shares.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void TryToRunSolver()
        {
            // Lock data receiving when we are about to delete SolverWorld.
            if (shouldBlockInputSolveProcessing)
                return;
            if (!_isProcessing || _solverThread == null || !_solverThread.IsAlive)
            {
                bool hasLiveNewtons = liveNewtonReference.component != null;
                bool hasPairedNewtons = pairedNewtonReference.component != null;
                if (hasLiveNewtons && hasPairedNewtons && solverSSPRootEntity != null && inputBuffer != null)
                {
                    _isProcessing = true;
                    if (_solverThread == null || !_solverThread.IsAlive)
                    {
                        _solverThread = new Thread(() => { SolverLoop(); });
                        _solverThread.IsBackground = true;
                        _solverThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Wait for thread to be done with frame data if one is being solved
        /// </summary>
        public void SolverWait()
        {
            // Waits at most 500 ms; a timeout only logs, so callers go on even if the solver is
            // still busy.
            if (!_emptyEvent.WaitOne(500))
            {
                _logger.Warning("[SSP Live Action] action {name} didn't receive the empty signal!", name);
            }
        }

        /// <summary>
        /// Blocks until the solver signals the recording has ended or the timeout passes; the
        /// result is discarded, so callers check isRecording afterwards, as StopRecording does.
        /// </summary>
        public void RecordingFinishWait(int waitTime = 5000)
        {
            if (recordingPhase == RecordingPhase.Recording)
            {
                _logger.Warning("[SSP Live Action] the method must be called when we are about to stop, {name}!", name);
            }
            _recordingEvent.WaitOne(waitTime);
        }

        /// <summary>
        /// Only raises the flag; the solver thread performs the stop and signals _recordingEvent.
        /// </summary>
        public void ForceSolverRecordingStop()
        {
            if (isRecording)
            {
                _logger.Error("[SSP Live Action] We are going to force recording stop " + name);
                _forceRecordingStop = true;
            }
        }

        /// <summary>
        /// Body of the solver thread. Each pass refreshes the paired suit, then either idles or
        /// processes the swapped input batch and runs substeps. Idling means finishing leftover
        /// substeps, completing a pending or forced stop, signalling empty and waiting up to 10 ms.
        /// It exits at once when a Newton goes missing.
        /// </summary>
        private void SolverLoop()
        {
            _emptyEvent.Reset();
            // The interpolator belongs to this thread, so a restarted thread begins with an empty
            // queue.
            SensorHubFrameQueueInterpolator solverFrames = new SensorHubFrameQueueInterpolator();
           
            // After _isProcessing is cleared, the loop keeps draining until both the input buffer
            // and the interpolation queue are empty. Only then is inputBuffer released. A buffer
            // released meanwhile (the action stopped or re-read) counts as holding no data.
            while ((_isProcessing || inputBuffer?.IsDataReady() == true) || solverFrames.IsQueueEmpty() == false)
            {
                if (HasNewtons() == false)
                {
                    _isProcessing = false;
                    return;
                }

                UpdatePairedSSPComponent();

                if (inputBuffer?.IsDataReady() != true)
                {
                    // Not needed since we should keep track of interpolated quaternions but
                    // it adds extra measure of safety.
                    // NOTE: that we may reach here by actually interpolating, even though
                    // IsDataReady() returns false such as minSmoothedTimeDifference.
                    if (solverFrames.IsQueueEmpty() == false)
                    {
                        DoSolverSteps(solverFrames, isRecording);
                    }
                    // A stop that arrives while no data is coming in is completed here without a
                    // remainder frame, after giving StartRecording up to
                    // START_RECORDING_WAIT_TIME.
                    if (_forceRecordingStop || (recordingPhase == RecordingPhase.PendingStop))
                    {
                        _forceRecordingStop = false;
                        _recordingReadyEvent.Wait(START_RECORDING_WAIT_TIME);
                        SetRecordingPhase(RecordingPhase.NoRecording);
                        _recordingEvent.Set(); // Set after the changes of changing recording phases and local variables.
                    }
                    _emptyEvent.Set();
                    _dataEvent.WaitOne(10); // Wait for a new data, but check every 10ms for simulation and playback.
                    continue;
                }

                // DoProcessInputFrames may flip this copy when a recording starts or stops inside
                // the batch, so the substeps use the state at the end of the batch.
                bool localRecording = isRecording;
                DoProcessInputFrames(solverFrames, ref localRecording);
                DoSolverSteps(solverFrames, localRecording);

                // Skip levels are reviewed only outside recording, so a recording keeps the levels
                // it started with.
                if (isBudgetPlanningEnable && !localRecording)
                {
                    ReviewCurrentFrameBudgetSimple();
                }
            }
            // Reached only after draining; with the buffer null, TryToRunSolver won't start again
            // until new input sets it.
            inputBuffer = null;
        }
      
        /// <summary>
        /// Cached once found; the IsSmartsuitPro2 flag is copied from the solver suit to the paired
        /// device on every pass.
        /// </summary>
        private void UpdatePairedSSPComponent()
        {
            // Try to get SmartsuitProComponent that is paired with this live action, if not done yet.
            if (_pairedSSPComponent == null)
            {
	            if (pairedNewtonReference.component.TryGetPairedBodyCapture(out IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedBodyCapture, false, true))
	            {
		            _pairedSSPComponent = pairedBodyCapture?.device as SmartsuitProComponent;
	            }
            }

            _pairedSSPComponent?.SetIsSmartsuitPro2(_solverSSPComponent.IsSmartsuitPro2);
        }

		/// <summary>
		/// Processes one batch. It swaps the buffer's queues, then for each read frame applies data
		/// skipping, enters recording on a pending start, checks for a stop, updates hardware
		/// timing, records the frame and queues it for interpolation.
		/// </summary>
		private void DoProcessInputFrames(SensorHubFrameQueueInterpolator solverFrames, ref bool localRecording)
		{
			inputBuffer.SwapQueues();
			TimeLong localRecordingTime = TimeLong.zero;

			int frameCount = inputBuffer.GetReadQueue().GetCount();
			for (int i = 0; i < frameCount; ++i)
			{
                var bufferFrame = inputBuffer.GetReadQueue().GetByIndex(i);
                //// Local recording must use timings based on recordingTimestamp as first frame.
                TimeLong frameTimeStamp = bufferFrame.TimeStamp;

				// Apply skips here because we still have to save all the frames for sub stepping time (solving).
				_packetCounter++;
                // _packetCounter counts every packet, including skipped ones; with dataSkip 3,
                // only packets 3, 6 and 9 go on past this point.
                if (dataSkip > 0 && _packetCounter % dataSkip != 0)
                {
                    continue;
                }

                // Entering Recording rebases the interpolator on the recording's base timestamp,
                // starting from this frame.
                if (recordingPhase == RecordingPhase.PendingStart)
				{
					// Wait for recording Entity cloning if it is going on now.
					_recordingEvent.Reset();
                    _recordingReadyEvent.Wait(START_RECORDING_WAIT_TIME);
					SetRecordingPhase(RecordingPhase.Recording);
					localRecording = true;
					solverFrames.ReBase(recordingBaseTimestamp, bufferFrame);
				}
                bool stopRecording = false;
				if (localRecording)
				{
					// Fix local frame time when there is no solving frames since pending recording.
					localRecordingTime = frameTimeStamp - recordingBaseTimestamp;
                    // A frame older than the recording base gets time zero and is not recorded.
                    if (localRecordingTime < TimeLong.zero)
                    {
                        localRecordingTime = TimeLong.zero;
                        stopRecording = true;
                    }

                    // Stops when forced, or when a pending stop sees a frame past the duration.
                    // Worked example: base 10.0 s, duration 5.0 s, previous frame at 14.99 s (4.99
                    // local) and this one at 15.01 s (5.01 local). The factor is (5.0 − 4.99) /
                    // (5.01 − 4.99) = 0.5, so a half-way frame is recorded exactly at the
                    // duration.
                    if (_forceRecordingStop || (recordingPhase == RecordingPhase.PendingStop && localRecordingTime > recordingDuration))
                    {
                        _forceRecordingStop = false;
                        localRecording = false;
                        SetRecordingPhase(RecordingPhase.NoRecording); // Stop recording before setting event.
                        // Handle the remainder time to record
                        double lastHardwareSeconds = LastHardwareTimestamp.GetSecondsDouble() - recordingBaseTimestamp.GetSecondsDouble();
                        double factor = (lastHardwareSeconds > 0) ?
                            (recordingDuration.GetSecondsDouble() - lastHardwareSeconds) / (localRecordingTime.GetSecondsDouble() - lastHardwareSeconds) :
                            0.0;
                        if (factor > 0.0)
                        {
                            recordingFrameCache.RecordFrame(solverSSPRootEntity, recordingDuration, bufferFrame, factor);
                        }
                        _recordingEvent.Set(); // Set after the changes of changing recording phases and local variables.
                    }
                }

				// Smooths the measured step with a 0.5 lerp before the last timestamp is
				// overwritten; for example, an average of 0.010 and a new step of 0.012 give
				// 0.011.
				averageRealHardwareStep = Mathf.Lerp(averageRealHardwareStep, (float)bufferFrame.TimeStamp.GetSeconds() - (float)LastHardwareTimestamp.GetSeconds(), 0.5f);
				LastHardwareTimestamp = frameTimeStamp;
				LastSystemAlignedStamp = LastSystemTimestamp;

                // The frame that ends a recording isn't recorded here; only the remainder frame
                // above is.
                if (localRecording && !stopRecording)
                {
                    recordingFrameCache.RecordFrame(solverSSPRootEntity, localRecordingTime, bufferFrame);
                }
                
				// Every frame not dropped by dataSkip is queued for solving, whether or not it was
				// recorded.
				solverFrames.AddFrame(ref bufferFrame);
				_emulationCounter++;
			}

			// Updates from the newest frame once for each non-empty batch.
			if (frameCount > 0)
				OnUpdateFromLatestLiveFrame();
        }

        /// <summary>
        /// Pulls interpolated substeps at 0.01 s (0.005 s in boost mode) and solves each one on the
        /// solver suit; it returns once more than 128 substeps have run or more than 0.1 s of wall
        /// time has passed.
        /// </summary>
        private void DoSolverSteps(SensorHubFrameQueueInterpolator solverFrames, bool localRecording)
		{
			Stopwatch wallTimeOpenClock = Stopwatch.StartNew();
			int subStepNumber = 0;
            solverFrames.SetPeriod(_solverSSPComponent.isInBoostMode ? SOLVER_TIMESTEP_200 : SOLVER_TIMESTEP_100);
			while (solverFrames.PullSubStepFrame())
			{
				var wallRealTime = (wallTimeOpenClock.ElapsedTicks * 1.0) / Stopwatch.Frequency;
				if (subStepNumber > 128 || wallRealTime > 0.1)
				{
					// we have at least rate/128 =24hz frames per second while solving.
					// we must lock it this way to avoid Unity editor freezing in an
					// accidental case
					return;
				}

				// No need to reProcess inputs on internal queue, if we are using playback frame cache!
				// It will be automatically processed by MCUSensors with Installed Components.
				// Initalize input buffer for solver

				TimeLong localTime = solverFrames.lastComputedFrame.TimeStamp;
				// While recording, substep time is made relative to the recording base so solver
				// keys line up with the recorded frames.
				if (localRecording)
				{
					// Decrease the recordingBaseTimestamp to get the frame time on this recording.
					// Fix this entry to account for the smoothed time tick.
					localTime = solverFrames.lastComputedFrame.TimeStamp - recordingBaseTimestamp;
				}

				// Set last smoothed frames rotation into Sensors
				MergeInputFrameDirect(solverSSPRootEntity, solverFrames.lastComputedFrame);
                // Merging happens on every substep, and only the solve is thinned.
                // _emulationCounter advances per processed input frame, so all substeps in one
                // pass get the same decision.
                if (emulationSkip == 0 || _emulationCounter % emulationSkip == 0)
                {
	                SolveSmartsuitPro(localTime, solverFrames.GetPeriodTime(), localRecording);
	                solverRate.Increment();
                }
				subStepNumber++;
			}
		}

		/// <summary>
		/// Interpolating overload: for each sensor of nextFrame, writes the blend of the prev and
		/// next readings at fraction into the MCU component matching its address. Sensors are read
		/// by index, so both frames must list them in the same order.
		/// </summary>
		public void MergeInputFrameDirect(Entity syncedRootEntity, BaseLiveInputFrame prevFrame, BaseLiveInputFrame nextFrame, Time timeStamp, float fraction)
		{
			if (s_converter == null)
				s_converter = new SmartsuitProFrameToWorldUpdater();

			// A root without a sensor hub component gets no update.
			SensorHubComponent sensorHubComponent = syncedRootEntity.GetComponentInChildren<SensorHubComponent>();
			if (sensorHubComponent == null)
				return;

			SensorHubFrame prev = prevFrame as SensorHubFrame;
			SensorHubFrame next = nextFrame as SensorHubFrame;
			sensorHubComponent.timeStamp = next.TimeStamp;
			for (int i = 0, iLength = next.sensors.Length; i < iLength; ++i)
			{
				SensorHubFrameMCU prevMCU = prev.sensors[i];
				SensorHubFrameMCU nextMCU = next.sensors[i];
				if (sensorHubComponent.TryGetMCUComponentForSensorType(nextMCU.addr, out MCUSensorComponent component))
				{
					s_converter.MapMCUToSensorComponent(component, prevMCU, nextMCU, fraction);
				}
			}
		}
		
		/// <summary>
		/// Overload used by each substep: copies each sensor of the frame, by reference, into the
		/// MCU component matching its address; sensors with no matching component are skipped.
		/// </summary>
		public void MergeInputFrameDirect(Entity syncedRootEntity, SensorHubFrame frame)
		{
			if (s_converter == null)
				s_converter = new SmartsuitProFrameToWorldUpdater();

			SensorHubComponent sensorHubComponent = syncedRootEntity.GetComponentInChildren<SensorHubComponent>();
			if (sensorHubComponent == null)
				return;

			sensorHubComponent.timeStamp = frame.TimeStamp;
			for (int i = 0, iLength = frame.sensors.Length; i < iLength; ++i)
			{
				ref SensorHubFrameMCU nextMCU = ref frame.sensors[i];
				if (sensorHubComponent.TryGetMCUComponentForSensorType(nextMCU.addr, out MCUSensorComponent component))
				{
					s_converter.MapMCUToSensorComponent(component, ref nextMCU);
				}
			}
		}

        /// <summary>
        /// The solver may run only when both the internal and the paired Newton exist.
        /// </summary>
        private bool HasNewtons()
        {
            bool hasLiveNewtons = liveNewtonReference.component != null;
            bool hasPairedNewtons = pairedNewtonReference.component != null;
            return hasLiveNewtons && hasPairedNewtons;
        }

        /// <summary>
        /// In the background, keeps every second packet and solves on one count in four; in the
        /// foreground, nothing is skipped.
        /// </summary>
        private void ReviewCurrentFrameBudgetSimple()
        {
            if (IsInBackground)
            {
                dataSkip = 2;
                emulationSkip = 4;
                return;
            }
            dataSkip = 0;
            emulationSkip = 0;
        }

		/// <summary>
		/// Compares a frame time with the current plan's budget and steps the plan up or down after
		/// more than 100 reviews in a row over or under it. Worked example: at plan 0 a 0.015 s
		/// frame exceeds 0.01 s by 0.005, so the counter rises; at 101 the plan becomes 1, with a
		/// budget of about 0.0167 s and emulationSkip 2.
		/// </summary>
		private void ReviewCurrentFrameBudget(float frameTime) 
		{
			if (IsInBackground) 
			{
				dataSkip = 2;
				emulationSkip = 4;
				return;
			}
            dataSkip = 0;
			// increase budget 
			float maxFrameTime = FRAME_BUDGET_FULL;
			switch (currentBudgetPlan)
			{
                case 1:
                    maxFrameTime = FRAME_BUDGET_HALF;
                    break;
                case 2:
                    maxFrameTime = FRAME_BUDGET_QUATER;
                    break;
                case 3:
                    maxFrameTime = FRAME_BUDGET_LOWEST;
                    break;
                default: break;
			}

			float additional = frameTime - maxFrameTime;

			if (additional > 0.001f) 
			{
				currentPlanChangeCounter += 1;
				if (currentPlanChangeCounter > HARDWARE_FREQUENCY_FULL) 
				{
					currentPlanChangeCounter = 0;
					currentBudgetPlan += 1;
				}

				// Plan 4 is the ceiling; reaching it also turns off real-time solving.
				if (currentBudgetPlan > 3)
				{
                    currentBudgetPlan = 4;
                    solveInRealTime = false;
                }
			}
			else if (additional < 0.001f)
			{
				if (currentBudgetPlan > 0) 
				{
					currentPlanChangeCounter += 1;
					if (currentPlanChangeCounter > HARDWARE_FREQUENCY_FULL)
					{
						currentPlanChangeCounter = 0;
						currentBudgetPlan -= 1;
                    }
				}
			}

            // Plans 1 and 2 thin the solves, while plans 3 and 4 drop packets instead: every
            // second packet is kept at plan 3 and every third at plan 4.
            dataSkip = 0;
            switch (currentBudgetPlan)
            {
                case 1:
                    emulationSkip = 2;
                    break;
                case 2:
                    emulationSkip = 3;
                    break;
                case 3:
                    emulationSkip = 0;
                    dataSkip = 2;
                    break;
                case 4:
                    emulationSkip = 0;
                    dataSkip = 3;
                    break;
                default:
                    emulationSkip = 0;
                    break;
            }
        }
        /// <summary>
        /// A single-entry array holding the formatted solve timing.
        /// </summary>
        public string[] GetSolveOperationTimeInfo()
        {
            string[] info = new string[1];
            info[0] = solveTotalTime.ToString();
            return info;
        }

        public void ResetTimers()
        {
	        solveTotalTime.Reset();
        }

        #endregion

        /// <summary>
        /// After loading, resets every animatable's clip pass, then plays the curves at time zero
        /// with replace blending onto the live target reference.
        /// </summary>
        private void SolverDeserialize()
        {
            animatables.ForEach((a) => ResetClipPass(a));
            PlayCurvesPass(Time.zero, BlendMethod.replace, FindReference(liveTargetReferenceKey));
        }

        /// <summary>
        /// One solve step on the solver thread, in order: the suit constraint, the simulations, the
        /// locomotion properties at currentTime, then the locomotion constraint. Unless running in
        /// the background, the internal Newton's pose is then copied into the paired Newton's pose
        /// processor. The timer covers the whole step.
        /// </summary>
        private void SolveSmartsuitPro(TimeLong currentTime, TimeLong deltaTime, bool localRecording)
		{
			solveTotalTime.Start();

			// SmartsuitProConstraint is not evaluating properties by itself therefore they need to be called
			// explicitly here on constraint object.
			SmartsuitProConstraint sspConstraint = GetFirstConstraintByType(typeof(SmartsuitProConstraint)) as SmartsuitProConstraint;
			sspConstraint.Execute(_solverAnimatables);
			
			PlaySimulations(_solverAnimatables, currentTime, deltaTime, localRecording);

			LocomotionConstraint locomotionConstraint =
				GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
			locomotionConstraint.InternalEvaluateProperties(_solverAnimatables, currentTime);

			// Solve locomotion after all other constraints. This is required due to stabilization matrix on Gait Analyzing.
			locomotionConstraint.Execute(_solverAnimatables);
			
			// In the background the paired Newton isn't updated, so only the internal Newton
			// moves.
			if (!IsInBackground && pairedNewtonReference.component != null)
			{
				var pairedNewton = this.pairedNewtonReference.component;

				HumanoidPoseProcessor humanoidPoseProcessor = pairedNewton.PoseProcessor;
				HumanoidComponent sspComponentChain = liveNewtonReference.component.humanoidComponent;
				humanoidPoseProcessor.CopyTransformComponentsToHiPose(sspComponentChain);
			}
			
			solveTotalTime.Stop();
		}
        
        /// <summary>
        /// Forces the paired Newton's processed pose onto its transforms, then evaluates, with
        /// replace blending, every constraint not applied in-layer except the suit and locomotion
        /// constraints, which the solver thread already ran. Without a paired Newton it does
        /// nothing, and it always returns true.
        /// </summary>
        public override bool DirectDataAssignment(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time)
        {
	        NewtonComponent pairedNewton = this.pairedNewtonReference.component;
	        if (pairedNewton != null)
	        {
		        var timeInSeconds = new Time(time.GetSeconds());
		        BlendMethod blendMethod = BlendMethod.replace;
                pairedNewton.PoseProcessor.ApplyChangesToTransformComponentsForced();
		        foreach (var timeConstraintContainer in constraints.containers.FindAll(x =>
			        !x.constraint.ApplyInLayerImmediately && x.constraint.GetType() != typeof(SmartsuitProConstraint) && x.constraint.GetType() != typeof(LocomotionConstraint)))
		        {
			        timeConstraintContainer?.Evaluate(animatables, timeInSeconds, blendMethod);
		        }
            }

	        return true;
        }
	}
}
