/*
 * Records a humanoid's hip path and filtered foot positions over a post-processing run and stores
 * them as curves on a foot-kinematic constraint. OnStartPostProcess resolves the humanoid and
 * finds each foot's lock curve in the locomotion layer by label. It then sets up two foot helpers
 * and empty per-run curves, and only when all of this succeeds does it mark initialization
 * complete. Each OnPostProcessFrame keys the hip position, refreshes each foot's lock state from
 * its curve and runs FootIKFilter, which keys both foot positions. On a completed run,
 * OnEndPostProcess finishes the foot curves, swaps them into the constraint container under each
 * member's exposed name and smooths the hip curve; runs that end or idle clear the constraint's
 * isPostProcessing flag.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Entities;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers.PostProcess;
using Entities.Animation.Layers.Private;
using Entities.Components;
using Entities.Components.Locomotion;
using EntityMathematics;
using EntityTypes;
using Serilog;

namespace Entities.Animation.Layers {
    public class FootKinematicPostProcessLayer
        : BasePostProcessLocomotionLayer<FootKinematicRuntimeData> {

        protected FootKinematicConstraint FootKinematicConstraint;
        protected TimeConstraintContainer constraintContainer;

        private Vector3Curve _hipCurve;
        private Vector3Curve _rootPositionCurve;
        private QuaternionCurve _rootRotationCurve;

        private HumanoidComponent _humanoid;
        private Vector3 _snapMove = Vector3.Zero;

        private int _shortestfootindex = 0;
        private readonly int _lastcontactindex = 0;

        /// <summary>
        /// Small offset used when sampling the lock curves, so a lock is read slightly after the
        /// start time, and never at or before zero during frames.
        /// </summary>
        private static TimeLong s_minimalTime => new TimeLong(1, 100);

        private Entity _hip;
        private Vector3 _hipPosition;
        private Vector3 _hipVelocity;
        private Vector3 _hipModelPrevPosition;

        /// <summary>
        /// Returning false keeps the base class from starting this layer's run at a control point.
        /// </summary>
        protected override bool canStartPostProcessFromControlPoint => false;

        /// <summary>
        /// Set only at the end of OnStartPostProcess; while false, every frame just idles.
        /// </summary>
        private bool _initializationComplete = false;
        private const int LEAST_FRAMES_UNSNAP = 25;

        private const int LEFTFOOT = 0;
        private  const int RIGHTFOOT = 1;

        /// <summary>
        /// Left and right are separate values, so LEFTANDRIGHTFOOT is their sum, 1 + 2 = 3.
        /// </summary>
        private enum LockState {
            NONE = 0,
            LEFTFOOT = 1, RIGHTFOOT = 2, LEFTANDRIGHTFOOT = LEFTFOOT + RIGHTFOOT
        }

        // locked is defined by the state, not by the contactstate!
        private class ContactEntity {
            /// <summary>
            /// Filled with a contact's lock flag from its lock curve and its filtered position,
            /// which SetKey appends to positionCurve at the frame's time.
            /// </summary>
            public string Label;  // label identifies this contact in the locomotionlayer.curveShortcuts. Needed to fetch the locks for transitioning

            public Entity entity;
            public Vector3 position;
            public FloatCurve lockCurve;

            public Vector3Curve positionCurve; // calculated footkinematic positon for each frame

            public Vector3 hipTranslation;
            internal Vector3 _previousLocalContact = Vector3.Zero;

            public bool Locked = false;
            public bool lockedStarted = false;
            public bool lockedFinished = false;

            public TimeLong lockstartTime;

            public Vector3 lockPositionStart;
            internal Vector3 _currentHip2Contact;

            private Components.Physics.ICollider _collider = null;

            public Vector3 ModelPosition {
                get { return entity.transform.position; }
            }

            /// <summary>
            /// Looks the collider up on the entity's first call and caches it; a null result is
            /// looked up again on the next call.
            /// </summary>
            internal Components.Physics.ICollider GetCollider() {
                if(_collider == null)
                    _collider = entity.GetComponentWithInterface<Components.Physics.ICollider>();

                return _collider;
            }

            public void SetKey(TimeLong time) {
                positionCurve.AddKey(time, position);
            }
        }

        private ContactEntity[] _contacts;

        private MonkeyFoot[] _foot; // left 0, right 1

        public FootKinematicPostProcessLayer(ILogger logger,
                                                    IPostProcessable constraint,
                                                    AnimationClip parentClip,
                                                    BaseLayer targetlayer,
                                                    FootKinematicRuntimeData runtimeData)
            : base(logger, constraint, parentClip, targetlayer, runtimeData) {

            FootKinematicConstraint = constraint as FootKinematicConstraint;
            // All later curve reads and writes go through this container's xCurves, found by the
            // constraint's guid.
            constraintContainer = locomotionLayer.typedAction.GetConstraintContainerById(FootKinematicConstraint.guid) as TimeConstraintContainer;
        }

        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, BaseRuntimeData runtimeData) {
            _initializationComplete = false;

            // The humanoid is resolved against this layer's animatables; its feet and hip give the
            // entities tracked below.
            _humanoid = FootKinematicConstraint.constrainedComponent.GetReferencedComponent(animatables.ToArray());;

            _contacts = new ContactEntity[] {
                                              new ContactEntity() { Label = "Left Foot", entity = _humanoid.leftfoot.entity},
                                              new ContactEntity() { Label = "Right Foot", entity = _humanoid.rightfoot.entity}};

            _hip = _humanoid.hip.entity;

            // One key is added per processed frame, so the capacity is the frame count.
            _hipCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
            _rootPositionCurve = new Vector3Curve(1, CurveKeyType.SMALL, true);
            // Root position and rotation each get a single key at time zero holding the root
            // transform as it is at start.
            _rootPositionCurve.AddKey(TimeLong.zero, _hip.root.transform.position);
            _rootRotationCurve = new QuaternionCurve(1, CurveKeyType.SMALL, true);
            _rootRotationCurve.AddKey(TimeLong.zero, _hip.root.transform.rotation);

            for (int i = 0; i < _contacts.Length; i++) {
                var contact = _contacts[i];

                var curveRef = locomotionLayer.curveShortcuts.FirstOrDefault(c => c.Label == contact.Label);
                if (curveRef == null) {
                    logger.Warning("shortcut label not found: " + contact.Label);
                    // Returning here leaves _initializationComplete false, so every frame of this
                    // run idles and no curves are written.
                    return;
                }

                // get state where it was in that frame
                contact.lockCurve = locomotionLayer.typedAction.fCurves.GetCurve(curveRef.FullPath) as FloatCurve;
                contact.lockCurve._preInfinityType = InfinityType.DefaultValueType; // important! else contacts are maybe locked until end of clip 

                // seed
                contact.position = _contacts[i].ModelPosition;
                // Any lock value above zero counts as locked.
                contact.Locked = _contacts[i].lockCurve.Evaluate(time+s_minimalTime) > 0;
                contact.lockPositionStart = _contacts[i].position;
                contact.lockedStarted = false;
                contact.lockedFinished = false;
                contact.lockstartTime = time;

                // Filled by FootIKFilter with one key per frame and handed to the constraint at
                // the end.
                contact.positionCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
            }

            float snapSpacingParamValue = 100f;

            // Entries follow the LEFTFOOT/RIGHTFOOT indices, matching the order of _contacts.
            this._foot = new MonkeyFoot[2];
            this._foot[LEFTFOOT].Init(_contacts[LEFTFOOT].entity.transform, totalFrames, snapSpacingParamValue);
            this._foot[RIGHTFOOT].Init(_contacts[RIGHTFOOT].entity.transform, totalFrames, snapSpacingParamValue);

            this._foot[LEFTFOOT].Update(true);
            this._foot[RIGHTFOOT].Update(true);
            // Hip tracking and the snap offset restart from the current pose on every run.
            this._hipPosition = _hip.transform.position;
            this._hipVelocity = Vector3.Zero;
            this._hipModelPrevPosition = _hip.transform.position;
            this._snapMove = Vector3.Zero;
            this._shortestfootindex = 0;

            _initializationComplete = true;
            // The flag is set only when no hip curve is stored yet. Every run clears it again
            // when it ends, completed or aborted.
            if(FootKinematicConstraint != null && IsCurveEmpty("hipPosition"))
                FootKinematicConstraint.isPostProcessing = true;
        }

        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate) {

            if (!_initializationComplete) {
                SetStatus(ProcessStatus.Idling);
                if(FootKinematicConstraint != null)
                    FootKinematicConstraint.isPostProcessing = false;
                return;
            }

            // hipposition on that frame is not generated by the pipeline, but defined by the clip values
            _hipCurve.AddKey(time, _hip.transform.position);

            for (int i = 0; i < _contacts.Length; i++) {
                // Until a frame reaches the first lock key, Locked keeps the value seeded at
                // start; a lock curve with no keys never changes it.
                if(_contacts[i].lockCurve.keyCount > 0)
                if (time >= _contacts[i].lockCurve.GetKeyTime(0)) {
                    // TimeLong.Max lifts time zero to s_minimalTime, so the first frame is sampled
                    // the same way the seed was.
                    _contacts[i].Locked = _contacts[i].lockCurve.Evaluate(TimeLong.Max(s_minimalTime, time)) > 0;
                }
            }

            FootIKFilter(currentFrame, time, 100f, false, false);
        }

        private void FootIKFilter(int currentFrame, TimeLong time, float SnapSpacingParamValue, bool leftlocked, bool rightlocked)
        {
            // Each foot gets this frame's lock flag first, then PreUpdate, then Update, whose
            // return value becomes the position keyed below.
            this._foot[LEFTFOOT].LockUpdate(currentFrame, _contacts[LEFTFOOT].Locked);
            this._foot[RIGHTFOOT].LockUpdate(currentFrame, _contacts[RIGHTFOOT].Locked);

            this._foot[LEFTFOOT].PreUpdate(currentFrame);
            this._foot[RIGHTFOOT].PreUpdate(currentFrame);

            Vector3 left_foot_pos = this._foot[LEFTFOOT].Update(false);
            Vector3 right_foot_pos = this._foot[RIGHTFOOT].Update(false);
            Vector3 model_left_foot_pos = _contacts[LEFTFOOT].ModelPosition;
            Vector3 model_right_foot_pos = _contacts[RIGHTFOOT].ModelPosition;

            if (SnapSpacingParamValue > 0.0f) {
                if (leftlocked)
                left_foot_pos.Y += Mathf.RoundToInt((model_left_foot_pos.Y - left_foot_pos.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;

                if (rightlocked)
                right_foot_pos.Y += Mathf.RoundToInt((model_right_foot_pos.Y - right_foot_pos.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;
            }

            var left_foot_position_snap = new Vector3(left_foot_pos.X, left_foot_pos.Y, left_foot_pos.Z);
            var right_foot_position_snap = new Vector3(right_foot_pos.X, right_foot_pos.Y, right_foot_pos.Z);

            // The snapped positions replace each contact's position before SetKey appends them at
            // this frame's time.
            _contacts[LEFTFOOT].position = left_foot_position_snap;
            _contacts[RIGHTFOOT].position = right_foot_position_snap;

            _contacts[LEFTFOOT].SetKey(time);
            _contacts[RIGHTFOOT].SetKey(time);
            
            // The foot helper receives the growing position curve every frame; the matching
            // _Finish call runs once after the last frame.
            this._foot[LEFTFOOT].UpdateFootDown_forVision(_contacts[LEFTFOOT].positionCurve, 250);
            this._foot[RIGHTFOOT].UpdateFootDown_forVision(_contacts[RIGHTFOOT].positionCurve, 250);
        }

        protected override void OnEndPostProcess(bool isCompleted) {
            // An aborted run only clears the flag and leaves the curves stored in the container
            // untouched.
            if (!isCompleted) {
                if (FootKinematicConstraint != null)
                    FootKinematicConstraint.isPostProcessing = false;
                return;
            }

            this._foot[LEFTFOOT].UpdateFootDown_forVision_Finish(_contacts[LEFTFOOT].positionCurve, 250);
            this._foot[RIGHTFOOT].UpdateFootDown_forVision_Finish(_contacts[RIGHTFOOT].positionCurve, 250);


            // Each member name is resolved to its exposed-property name; a member without that
            // name is skipped and its curve is not stored.
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RootPosition", _rootPositionCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RootRotation", _rootRotationCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "hipPosition", _hipCurve);

            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "LeftFootPosition", _contacts[0].positionCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RightFootPosition", _contacts[1].positionCurve);

            // Smoothing runs after the replacement and only for more than 10 keys, with a 5-sample
            // window, two keys on each side of each key.
            if (isCompleted && _hipCurve != null && _hipCurve.keyCount > 10) {
                SmoothCurve(_hipCurve, 5);
            }

            if (FootKinematicConstraint != null)
                FootKinematicConstraint.isPostProcessing = false;

            // Drops this layer's references so the next run starts from new curves.
            _hipCurve = null;
            _rootPositionCurve = null;
            _rootRotationCurve = null;

            _contacts[0].positionCurve = null;
            _contacts[1].positionCurve = null;
        }

        /// <summary>
        /// Plain mean of the span; callers pass the smoothing buffer, which always holds samples
        /// entries.
        /// </summary>
        private Vector3 Avg(Span<Vector3> vectors) {
            Vector3 value = Vector3.Zero;
            for (int i = 0; i < vectors.Length; i++)
                value += vectors[i];

            return  value / vectors.Length;
        }

        /// <summary>
        /// Centered moving average over the original key values, with keys clamped at the ends.
        /// With samples 5, key 3 is set at j = 5, when the buffer holds keys 1 to 5. Key 1 is set
        /// at j = 3 from keys 0, 0, 1, 2, 3. The first and last keys are never written. Each key is
        /// read at j = a and written later at j = a + diff, so averages use unsmoothed values.
        /// </summary>
        private void SmoothCurve(Vector3Curve curve, int samples = 3) {
            int i = 0;
            int diff = (samples / 2);

            // Small windows are stack-allocated, larger ones go on the heap; samples must be at
            // least 1 because buffer[0] is written on the first pass.
            Span<Vector3> buffer = (samples < 8) ? stackalloc Vector3[samples] : new Vector3[samples];

            // The buffer is prefilled with the first key, so the curve needs at least one key.
            var value = curve.GetKeyValue(0);
            for (int j = 0; j < buffer.Length; j++)
                buffer[j] = value;

            for (int j = -samples; j < curve.keyCount + samples; j++){
                int a = Mathf.Clamp(j, 0, curve.keyCount - 1);
                // The key written trails the key just read by diff, which centres the window on
                // it.
                int b = Mathf.Clamp(j - diff, 0, Int32.MaxValue);

                buffer[i] = curve.GetKeyValue(a);
                if (b > 0 && b < curve.keyCount - 1){
                    curve.SetKeyValue(b, Avg(buffer));
                }

                i++;
                // i cycles through the buffer as a ring, so each new read overwrites the oldest
                // sample.
                if (i > samples - 1) i = 0;
            }
        }
            
        /// <summary>
        /// Reinserts the curve under path unless that exact instance is already stored there.
        /// </summary>
        private void ReplaceCurve(string path, IAnimationCurve curve)
        {
            var current = constraintContainer.xCurves.GetCurve(path);
            if (current == curve) return;

            constraintContainer.xCurves.RemoveCurveIfExists(path);
            constraintContainer.xCurves.AddCurve(path, curve);
        }

        /// <summary>
        /// Looks for a property first, then a field, and returns the exposed-property attribute's
        /// name. A property without the attribute gives null without checking fields, and an
        /// unknown name gives an empty string.
        /// </summary>
        private string GetConstraintPropertyPath(Type constraint, string propertyName) {
            var flags = BindingFlags.Instance
                  | BindingFlags.Public
                  | BindingFlags.NonPublic;

            var propertyInfo = constraint.GetProperty(propertyName, flags);
            if (propertyInfo != null) {
                var propertyAttribute = propertyInfo.GetCustomAttribute<EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute>(false);
                return propertyAttribute?.name;
            }

            var fieldInfo = constraint.GetField(propertyName, flags);
            if (fieldInfo != null) {
                var fieldAttribute = fieldInfo.GetCustomAttribute<EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute>(false);
                return fieldAttribute?.name;
            }

            return string.Empty;
        }

        private void ReplaceCurveForConstraintProperty(Type constraint, string propertyName, IAnimationCurve curve)
        {
            var path = GetConstraintPropertyPath(constraint, propertyName);
            if (!string.IsNullOrEmpty(path)) {
                var current = constraintContainer.xCurves.GetCurve(path);
                // Storing the same instance again is skipped; otherwise any existing curve at the
                // path is removed before the new one is added.
                if (current == curve) return;

                constraintContainer.xCurves.RemoveCurveIfExists(path);
                constraintContainer.xCurves.AddCurve(path, curve);
            }
        }

        private bool IsCurveEmpty(string path) {
            var c = constraintContainer.xCurves.GetCurve(path);
            // A missing curve and a curve with no keys both count as empty.
            return c == null || c.keyCount == 0;
        }

        protected override FootKinematicRuntimeData StoreSimulationState(TimeLong actionTime) {
            return null;
        }

        protected override void OnPostProcessInterupt() {
        }
    }

    public class LocomotionLegacyRuntimeData
        : BaseRuntimeData {
        public Vector3 hipPosition;
        public Vector3 hipVelocity;
    }
}
