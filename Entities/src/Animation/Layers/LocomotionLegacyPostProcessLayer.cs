/*
 * Rebuilds hip and foot curves for a legacy locomotion constraint by replaying the clip frame by
 * frame and pinning each foot while its lock curve is positive. OnStartPostProcess binds the
 * humanoid's feet, upper legs and hip, finds each foot's lock curve through the layer's curve
 * shortcuts, and resets the per-run state. Each OnPostProcessFrame call works out how far the hip
 * must move to keep locked feet in place and keys that hip position in parent space. It also
 * spreads vertical corrections back over earlier keys and lets each ContactEntity write plant keys
 * when its lock ends. OnEndPostProcess writes the hip curve and the four foot curves into the
 * constraint's container and smooths the hip curve. The calls must run in start, frame, end order
 * because all three share these fields.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers.PostProcess;
using Entities.Persistence.IWorld;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Entities.Animation.Layers.Private;
using Serilog;
using Entities.Components;

namespace Entities.Animation.Layers
{
    public class LocomotionLegacyPostProcessLayer : Entities.Animation.Layers.PostProcess.BasePostProcessLocomotionLayer<LocomotionLegacyRuntimeData>
    {
          /// <summary>
          /// Per-foot working state: the solved position and hip offsets change every frame, and
          /// the position and orientation curves collect plant keys whenever a lock span closes.
          /// </summary>
          class ContactEntity
        {
            public string Label { get; set; }

            public Vector3 rootPosition;

            /// <summary>
            /// Foot position in the solved hip frame; its Y is forced to 0 at setup and after each
            /// frame, so only X and Z carry the planted location.
            /// </summary>
            public Vector3 position;
            /// <summary>
            /// How far the hip has to move this frame so the foot stays where it was locked; set in
            /// OnPostProcessFrame.
            /// </summary>
            public Vector3 hipTranslation;

            /// <summary>
            /// Upper-leg-to-foot vector from the previous frame, compared with the current one to
            /// estimate how far the foot rolled.
            /// </summary>
            public Vector3 ContactDirection;
            public Entity root { get; set; }

            public Entity entity { get; set; }
            public FloatCurve lockCurve { get; set; }
            public Vector3Curve positionCurve { get; set; }
            public Vector3Curve orientationCurve { get; set; }
            public Vector3 ModelPosition => entity.transform.position;
            public Quaternion ModelRotation => entity.transform.rotation;
            public Vector3 ModelRootPosition => root.transform.position;
            /// <summary>
            /// Locked is the lock state of the last processed frame; lockedStarted and
            /// lockedFinished are true only on the frame where it turns on or off.
            /// </summary>
            public bool Locked { get; set; }
            public bool lockedStarted { get; set; }
            public bool lockedFinished { get; set; }
            /// <summary>
            /// Time and solved position at which the current lock began; PlantLockKeys averages
            /// this position with the end position.
            /// </summary>
            public TimeLong lockstartTime;
            public Vector3 lockPositionStart;

            /// <summary>
            /// A rising edge records the lock start and a falling edge writes keys spanning the
            /// whole lock; if both flags are set, as on a final frame where a lock has just begun,
            /// only BeginLock runs.
            /// </summary>
            public void HandleLocks(TimeLong time, TransformComponent parent, bool lastframe = false)
            {
                if (lockedStarted)
                {
                    BeginLock(time);
                    //lock starts from lockstarttime, which has unchanged world position.
                }
                else if (lockedFinished)
                {
                    PlantLockKeys(time, parent, lastframe);
                }
            }

            /// <summary>
            /// Vector from this foot to the animated hip for the current frame, reused to rebuild
            /// the foot position once the hip is solved.
            /// </summary>
            internal Vector3 _currentHip2Contact;
            internal void PlantLockKeys(TimeLong time, TransformComponent parent, bool lastframe = false)
            {
                // The planted location is the midpoint of where the foot was at lock start and
                // where it is now.
                Vector3 pos = ((lockPositionStart + position) / 2f);
                //position's model-space 
                //but curve data is (parent)-space-relative

                var ipar = Quaternion.Inverse(parent.rotation);
                // Applies the inverse parent rotation first and then subtracts the parent
                // position, the same conversion used for the hip key in OnPostProcessFrame.
                pos = ipar.MultiplyWithVector(pos) - parent.position;

                Vector3 rot = (ipar * entity.transform.rotation).ToEuler();

                // Only the Y Euler component is kept, so the stored orientation is a heading with
                // no pitch or roll.
                rot.Z = 0;
                rot.X = 0;

                // A lock that ends at or before its start time writes nothing.
                float timeLocked = (time - lockstartTime).GetSeconds();
                if (timeLocked <= 0)
                    return;


                // Longer locks are treated as half a second long when sizing the transition.
                if (timeLocked > 0.5f)
                    timeLocked = 0.5f;

                // The transition length is 0.1 bounded by 0.1·t and 0.45·t, with t the capped lock
                // length: for t = 0.5 the bounds are 0.05 and 0.225, so 0.1 lies inside them.
                var transitionTime = new TimeLong(Mathf.Clamp(0.1, 0.1 * timeLocked, 0.45 * timeLocked));

                //positions are "world space"  - its model relative. But our curve data is parent-relative.
                {

                // The transition window runs inward from both ends of the lock, opening
                // transitionTime after the start and closing transitionTime before the end.
                var transitionbegin = lockstartTime + transitionTime;
                var transitionend = time - transitionTime;

                    // Locks that begin at or after minimalTime get a ramp in: the Y channel, which
                    // is not a height here, is 1 at the lock start and 0 once the transition has
                    // begun, while X and Z hold the planted position.
                    if (lockstartTime >= minimalTime)
                    {
                        pos.Y = 1;
                        positionCurve.AddKey(lockstartTime, pos);
                        pos.Y = 0;
                        positionCurve.AddKey(transitionbegin, pos);
                        orientationCurve.AddKey(lockstartTime, rot);
                    }
                    else
                    {

                        // A lock active from the clip start has no ramp in; a single Y = 0 key at
                        // time zero is added unless the curve already starts at zero, so a
                        // repeated early lock does not stack keys there.
                        if (positionCurve.keyCount == 0 || positionCurve.GetKeyTime(0) != TimeLong.zero)
                        {
                            pos.Y = 0;
                            positionCurve.AddKey(TimeLong.zero, pos);
                            orientationCurve.AddKey(TimeLong.zero, rot);
                        }

                    }
                    // On the last frame the lock is closed with a plain Y = 0 key at the current
                    // time and no ramp out.
                    if (lastframe)
                    {
                        pos.Y = 0;
                        positionCurve.AddKey(time, pos);
                        orientationCurve.AddKey(time, rot);
                    }
                    else if (time > lockstartTime && time>minimalTime)
                    {
                        // Mirror of the ramp in: Y = 0 where the transition window closes, back to
                        // 1 at the lock end.
                        pos.Y = 0;
                        positionCurve.AddKey(transitionend, pos);

                        pos.Y = 1;
                        positionCurve.AddKey(time, pos);
                        orientationCurve.AddKey(time, rot);
                    }
                }
            }

            /// <summary>
            /// The position saved here becomes one half of the averaged plant position in
            /// PlantLockKeys.
            /// </summary>
            internal void BeginLock(TimeLong time)
            {
                lockstartTime = time;
                lockPositionStart = position;
            }
        }

        /// <summary>
        /// Minimum frame gap before a vertical snap may reach back to a remembered frame instead of
        /// starting at the last snap.
        /// </summary>
        private const int LEAST_FRAMES_UNSNAP = 25;

        /// <summary>
        /// Used both for the arc length of the rolling correction and as the height added to the
        /// hip while feet are locked; OnStartPostProcess resets it to 0.1.
        /// </summary>
        private float _ankleSphereRadius = 0.08f;

        /// <summary>
        /// Hip positions in hip-parent space, one key per processed frame.
        /// </summary>
        private Vector3Curve _hipCurve;

        private Entities.Components.HumanoidComponent _humanoid;
        private Entity _hip;
        /// <summary>
        /// Solved hip position in model space and its change over the last frame; the Y of that
        /// change drives vertical snapping.
        /// </summary>
        private Vector3 _hipPosition;
        private Vector3 _hipVelocity;
        /// <summary>
        /// Frame at which the last vertical snap ended; the next snap starts here unless an earlier
        /// remembered frame qualifies.
        /// </summary>
        private int _lastlockframe = 0;

        /// <summary>
        /// Indexes into _contacts, unlike the LockState values below.
        /// </summary>
        const int LEFTFOOT = 0;
        const int RIGHTFOOT = 1;
        
        /// <summary>
        /// LEFTANDRIGHTFOOT equals LEFTFOOT | RIGHTFOOT numerically.
        /// </summary>
        enum LockState
        {

            NONE = 0,
            LEFTFOOT = 1,
            RIGHTFOOT = 2,
            LEFTANDRIGHTFOOT = 3,

        }



        private LockState _lockstate;

        /// <summary>
        /// Small time threshold: lock curves are never sampled before it, and a lock that starts
        /// earlier is anchored at time zero instead of getting a ramp in.
        /// </summary>
        private static TimeLong minimalTime =>  new TimeLong(1, 100);
        /// <summary>
        /// Animated hip position from the previous frame, used to follow the animation while no
        /// foot is locked.
        /// </summary>
        private Vector3 _hipModelPrevPosition;
        /// <summary>
        /// Vertical offset recorded when the feet are levelled on lock changes; cleared after each
        /// snap.
        /// </summary>
        private Vector3 _snapMove = Vector3.Zero;
        private ContactEntity[] _contacts;
        /// <summary>
        /// Smallest distance between the two solved feet since the last snap and the frame where it
        /// occurred; _lastcontactindex is the frame where the last foot lock ended.
        /// </summary>
        private float _shortestfootposition = float.MaxValue;
        private int _shortestfootindex = 0;
        private int _lastcontactindex = 0;


        protected override bool canStartPostProcessFromControlPoint => false;

        protected LocomotionLegacyConstraint locomotionLegacyConstraint { get; private set; }
        protected TimeConstraintContainer constraintContainer { get; private set; }
        private bool _initializationComplete;

        public LocomotionLegacyPostProcessLayer(ILogger logger, IPostProcessable constraint, AnimationClip parentClip, BaseLayer targetlayer, LocomotionLegacyRuntimeData runtimeData) : base(logger, constraint, parentClip, targetlayer, runtimeData)
        {
            locomotionLegacyConstraint = constraint as LocomotionLegacyConstraint;
            // Container holding this constraint's curves, found by its guid; ReplaceCurve and
            // IsCurveEmpty both read it.
            constraintContainer = locomotionLayer.typedAction.GetConstraintContainerById(locomotionLegacyConstraint.guid) as TimeConstraintContainer;
        }

        /// <summary>
        /// When the same instance is already stored under path, nothing is removed or re-added.
        /// </summary>
        void ReplaceCurve(string path, IAnimationCurve curve)
        {
            var orginal = constraintContainer.xCurves.GetCurve(path);
            if (orginal == curve) return;
            constraintContainer.xCurves.RemoveCurveIfExists(path);
            constraintContainer.xCurves.AddCurve(path, curve);
        }

        /// <summary>
        /// A missing curve and a curve with zero keys count alike.
        /// </summary>
        bool IsCurveEmpty(string path)
        {
            var orginal = constraintContainer.xCurves.GetCurve(path);
            if (orginal == null || orginal.keyCount == 0)
                return true;

            return false;
        }


        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, BaseRuntimeData runtimeData)
        {
            // Stays false until every contact is set up, so a failed setup makes each later frame
            // idle.
            _initializationComplete = false;
            _humanoid = locomotionLegacyConstraint.constrainedComponent.GetReferencedComponent(animatables.ToArray());
            
            // Index 0 must be the left foot and 1 the right, matching LEFTFOOT, RIGHTFOOT and the
            // curve names in OnEndPostProcess.
            _contacts = new[] 
            {
                new ContactEntity() {Label="Left Foot", entity=_humanoid.leftfoot.entity, root=_humanoid.leftupperleg.entity}, 
                new ContactEntity() {Label="Right Foot", entity=_humanoid.rightfoot.entity, root=_humanoid.rightupperleg.entity}, 
            };

            _hip = _humanoid.hip.entity;

            _hipCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
            for (int i = 0; i < _contacts.Length; i++)
            {
                var theContact = _contacts[i];
                // Each foot's lock curve is found by matching its Label against the layer's curve
                // shortcuts.
                var curveRef = locomotionLayer.curveShortcuts.FirstOrDefault(c => c.Label == theContact.Label);

                if (curveRef == null)
                {
                    logger.Warning("shortcut label not found: "+theContact.Label);
                    // A missing shortcut abandons setup and leaves _initializationComplete false.
                    return;
                }
                theContact.lockCurve = locomotionLayer.typedAction.fCurves.GetCurve(curveRef.FullPath) as FloatCurve;
                
                theContact.position = _contacts[i].ModelPosition;
                theContact.position.Y = 0;
                theContact.rootPosition = _contacts[i].ModelRootPosition;
                
                theContact.ContactDirection = _contacts[i].ModelPosition - _contacts[i].ModelRootPosition;

                // The initial lock state is sampled minimalTime after the start time; a foot
                // already locked here has no rising edge, so BeginLock never runs and
                // lockstartTime stays as set below.
                theContact.Locked = _contacts[i].lockCurve.Evaluate(time+minimalTime) > 0;
                theContact.lockPositionStart = _contacts[i].position;
                theContact.lockedStarted = false;
                theContact.lockedFinished = false;
                theContact.lockstartTime = time;

                // Fresh curves sized for totalFrames keys are made on each run.
                theContact.positionCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
                theContact.orientationCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
            }

            _hipPosition = _hip.transform.position;
            _hipVelocity = Vector3.Zero;

            _ankleSphereRadius = 0.1f;
            
            _hipModelPrevPosition = _hip.transform.position;

            _lastlockframe = 0;
            _snapMove = Vector3.Zero;
            _shortestfootposition = float.MaxValue;
            _shortestfootindex = 0;
            _initializationComplete = true;

            // The constraint is marked as post-processing only when no hip curve exists yet.
            if (locomotionLegacyConstraint != null && IsCurveEmpty("hipPosition"))
            {
                locomotionLegacyConstraint.isPostProcessing = true;
            }
        }

        /// <summary>
        /// Must run once per frame in order, since every step reads state left by the previous
        /// frame.
        /// </summary>
        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            // Setup failed or never ran: idle and clear the constraint's flag.
            if (!_initializationComplete)
            {
                SetStatus(BasePostProcessLayer.ProcessStatus.Idling);
                if (locomotionLegacyConstraint != null)
                    locomotionLegacyConstraint.isPostProcessing = false;
                return;
            }

            Vector3 phipPrev = _hipPosition;
            var hipcurpos = _hip.transform.position;
            
            for (int i = 0; i < _contacts.Length; i++)
            {
                var isLocked = false;
               var theContact = _contacts[i];
               // Before the first lock key, or when the curve has no keys, a foot counts as
               // unlocked.
               if (theContact.lockCurve.keyCount > 0 && time >= theContact.lockCurve.GetKeyTime(0))
                {
                    isLocked = theContact.lockCurve.Evaluate(TimeLong.Max(minimalTime, time)) > 0;
                }
                // Edge flags come from comparing with the previous frame's Locked, which is then
                // updated.
                theContact.lockedStarted = isLocked && !theContact.Locked;
                theContact.lockedFinished = !isLocked && theContact.Locked;
                theContact.Locked = isLocked;
                //hip offset relative to my lock position
                Vector3 hiplockoffset = _hipPosition - theContact.position;
                theContact._currentHip2Contact = hipcurpos - theContact.ModelPosition;
                //save difference of current contactlocal that should be applied to hipposition.
                theContact.hipTranslation = theContact._currentHip2Contact - hiplockoffset;

                Vector3 lastContactDir = theContact.ContactDirection;

                
                var contactdir2 = theContact.ModelPosition - theContact.ModelRootPosition;
                //rotate thehip

                var ang3d = NumericsExtension.Angle(contactdir2, lastContactDir);
                // When the leg direction has turned, the hip also moves by the arc the ankle
                // sphere would roll, along a horizontal axis perpendicular to the turn's axis; 10
                // degrees with radius 0.1 gives about 0.0175.
                if (ang3d > float.Epsilon)
                {
                    Vector3 axis = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, Vector3.Cross(contactdir2, lastContactDir)));
                    var mov = axis * ang3d * Mathf.Deg2Rad * _ankleSphereRadius;

                    theContact.hipTranslation += mov;

                }
                theContact.ContactDirection = contactdir2; //used for later math

            }

            // The animation's own hip motion this frame, applied when no foot is locked.
            Vector3 hipchange = hipcurpos - _hipModelPrevPosition;

            var _oldlockstate = _lockstate;

            var leftContact = _contacts[LEFTFOOT];
            var rightContact = _contacts[RIGHTFOOT];

            // With both feet locked, X and Z take the mean of both corrections and Y the larger
            // one, so the hip is held up by whichever foot needs more height.
            if (leftContact.Locked && rightContact.Locked)
            {
                Vector3 change = (leftContact.hipTranslation + rightContact.hipTranslation) / 2;
                var vminy = Mathf.Max(leftContact.hipTranslation.Y, rightContact.hipTranslation.Y);
                change.Y = vminy;
                _hipPosition += change;
                _lockstate = LockState.LEFTANDRIGHTFOOT;
            }
            else
            {
                if (leftContact.Locked)
                {
                    var change = leftContact.hipTranslation;

                    _hipPosition += change;
                    _lockstate = LockState.LEFTFOOT;
                }
                else if (rightContact.Locked)
                {
                    var change = rightContact.hipTranslation;

                    _hipPosition += change;
                    _lockstate = LockState.RIGHTFOOT;
                }
                else
                {
                    _hipPosition += hipchange;
                    _lockstate = LockState.NONE;
                }
                // Outside double locks X and Z are pulled 2% toward the animated hip each frame,
                // so drift decays: a gap of 1.0 becomes 0.98, then about 0.96.
                var x = Mathf.Lerp(_hipPosition.X, hipcurpos.X, 0.02f);
                var z = Mathf.Lerp(_hipPosition.Z, hipcurpos.Z, 0.02f);
                _hipPosition.X = x;
                _hipPosition.Z = z;
            }
                _hipVelocity = _hipPosition - phipPrev;

                //apply change to both sides
                for (var i = 0; i < _contacts.Length; i++)
                {
                    // Feet and upper legs are rebuilt around the solved hip from this frame's
                    // offsets.
                    _contacts[i].position = _hipPosition - _contacts[i]._currentHip2Contact;
                    _contacts[i].rootPosition = _hipPosition - _contacts[i].ContactDirection;
                }

            // With both feet locked, the lower foot goes to height 0 and the other drops by the
            // same amount; on a fresh single lock that foot's height sets _snapMove.
            if (_lockstate == LockState.LEFTANDRIGHTFOOT)
            {
                if (leftContact.position.Y < rightContact.position.Y)
                {
                    rightContact.position.Y -= leftContact.position.Y;
                    _snapMove.Y = -leftContact.position.Y;
                    leftContact.position.Y = 0;
                }
                else
                {
                    leftContact.position.Y -= rightContact.position.Y;
                    rightContact.position.Y = 0;
                    _snapMove.Y = -leftContact.position.Y;
                }
            }
            else if (_oldlockstate != LockState.LEFTFOOT && _lockstate == LockState.LEFTFOOT)
            {
                _snapMove.Y = -leftContact.position.Y;
            }
            else if (_oldlockstate != LockState.RIGHTFOOT && _lockstate == LockState.RIGHTFOOT)
            {
                _snapMove.Y = -rightContact.position.Y;
            }

            // apply to foot

            for (var i = 0; i < _contacts.Length; i++)
            {
                // After levelling, every solved foot sits on the ground plane again.
                _contacts[i].position.Y = 0;
            }

           // While the previous frame had a lock, the hip height comes from the solve raised by
           // the ankle radius; otherwise the animated height is used.
           float hipY = _oldlockstate != LockState.NONE ? _hipPosition.Y + _ankleSphereRadius :  hipcurpos.Y ;
            
            var parent = _hip.transform.parent;
            var targetg = new Vector3(_hipPosition.X, hipY , _hipPosition.Z);
            // Same model-to-parent conversion as in PlantLockKeys.
            var targetd = Quaternion.Inverse(parent.rotation).MultiplyWithVector(targetg) - parent.position;
            
            _hipCurve.AddKey(time, targetd);

            var v = _hipVelocity.Y;
            // A hip rising more than 0.01 per frame triggers a snap, unless the last snap was at
            // most two frames ago: last at 10, frame 12 is skipped and frame 13 snaps.
            if (v > 0.01f)
            {
                if ((currentFrame - 1) - _lastlockframe > 1)
                {
                    // After more than 25 frames since the last snap, the range starts at the frame
                    // where the feet were closest, when that is later than the last snap; failing
                    // that, with no lock on the previous frame, at the frame where the last lock
                    // ended, under the same gap and ordering rules.
                    if (currentFrame - _lastlockframe > LEAST_FRAMES_UNSNAP && _shortestfootindex > _lastlockframe)
                    {
                        _lastlockframe = _shortestfootindex;
                    }
                    else if (_oldlockstate == LockState.NONE && currentFrame - _lastcontactindex > LEAST_FRAMES_UNSNAP  && _lastcontactindex>_lastlockframe)
                    {
                        _lastlockframe = _lastcontactindex;
                    }

                    var amount = new Vector3(0, _hipVelocity.Y, 0);
                    // This frame's vertical rise is spread as a ramp over the earlier hip keys up
                    // to the previous frame.
                    EvenSnap(_hipCurve, _lastlockframe, currentFrame-1, amount);

                    _lastlockframe = currentFrame;
                    _snapMove = Vector3.Zero;
                    _shortestfootposition = float.MaxValue;

                }
            }
            // Records the frame where all locks have just ended.
            if (_lockstate == LockState.NONE && _oldlockstate != LockState.NONE)
            {
                _lastcontactindex = currentFrame;
            }

            {
                float footdist = Vector3.Distance(leftContact.position, rightContact.position);
                if (footdist < _shortestfootposition)
                {
                    _shortestfootposition = footdist;
                    _shortestfootindex = currentFrame;
                }

                // Passed lock check
                
                for (var i = 0; i < _contacts.Length; i++)
                {
                    //with last contact
                    var thecontact = _contacts[i];
                    // On the final frame every still-locked foot is forced to finish, so its lock
                    // span is keyed with lastframe set.
                    bool contactFinished = currentFrame + 1 >= totalFrames;
                    if (thecontact.Locked && contactFinished)
                        thecontact.lockedFinished = true;
                    thecontact.HandleLocks(time, parent, contactFinished);
                }

            }
            // Kept for the next frame's hipchange.
            _hipModelPrevPosition = hipcurpos;
        }

        /// <summary>
        /// An incomplete run writes nothing to the container; a completed one writes all five
        /// curves and then smooths the hip curve.
        /// </summary>
        protected override void OnEndPostProcess(bool isCompleted)
        {
            if (!isCompleted)
            {
                if (locomotionLegacyConstraint != null)
                    locomotionLegacyConstraint.isPostProcessing = false;
                return;
            }

            ReplaceCurve("hipPosition", _hipCurve);
            ReplaceCurve("LeftFootPosition", _contacts[0].positionCurve);
            ReplaceCurve("LeftFootOrientation", _contacts[0].orientationCurve);
            ReplaceCurve("RightFootPosition", _contacts[1].positionCurve);
            ReplaceCurve("RightFootOrientation", _contacts[1].orientationCurve);
            
            if (isCompleted)
            {
                if (_hipCurve != null && _hipCurve.keyCount > 10)
                {
                    // Five-key centred moving average, only when there are more than 10 keys; it
                    // runs after ReplaceCurve on the same instance that was handed to the
                    // container.
                    SmoothCurve(_hipCurve, 5);
                }
            }

            if (locomotionLegacyConstraint != null)
                locomotionLegacyConstraint.isPostProcessing = false;

            // Curves are dropped so a later run starts from new instances.
            _hipCurve = null;
            _contacts[0].positionCurve = null;
            _contacts[0].orientationCurve = null;
            _contacts[1].positionCurve = null;
            _contacts[1].orientationCurve = null;
        }

        /// <summary>
        /// Arithmetic mean of the span; SmoothCurve calls it on its ring buffer.
        /// </summary>
        Vector3 Avg(Span<Vector3> vectors)
        {
            Vector3 avg = Vector3.Zero;
            for (int i = 0; i < vectors.Length; i++)
            {
                avg += vectors[i];
            }
            return avg / (float)vectors.Length;
        }

        void EvenSnap(Vector3Curve curve, int indexstart, int indexend, Vector3 amount){

            // Covers at most the 100 keys before indexend and never runs past the last key.
            int start = Mathf.Max(indexstart, indexend-100);
            int end = Mathf.Min(indexend + 1, curve.keyCount);
            for (int i = start; i < end; i++)
            {
                // t rises linearly from 0 and stays below 1: for start 10 and end 14 the keys get
                // 0, 0.25, 0.5 and 0.75 of amount.
                float t = Mathf.InverseLerp(start, end, i);
                curve.AddKeyValue(i, amount * t);
            }
        }

        /// <summary>
        /// Centred moving average over samples keys using a ring buffer. Reads run delta keys ahead
        /// of writes, so each average uses unsmoothed values; with samples 5 (delta 2), key k
        /// becomes the mean of keys k-2 to k+2. The first and last keys are never changed, and
        /// reads past either end repeat the edge key.
        /// </summary>
        public void SmoothCurve(Vector3Curve curve, int samples = 3)
        {

            int index = 0;
            var delta = samples / 2;
            
            // Small windows live on the stack, larger ones on the heap.
            Span<Vector3> vn = samples < 8 ? stackalloc Vector3[samples] : new Vector3[samples];

            // The buffer starts filled with the first key, so early averages are not pulled toward
            // zero.
            var prevvalue = curve.GetKeyValue(0);
            for (var k = 0; k < vn.Length; k++)
                vn[k] = prevvalue;

            for (int i = -samples; i < curve.keyCount + samples; i++)
            {
                var ii = Mathf.Clamp(i, 0, curve.keyCount - 1);
                var k = Mathf.Clamp(i - delta, 0, int.MaxValue);
                vn[index] = curve.GetKeyValue(ii);

                if (k > 0 && k < curve.keyCount - 1)
                {
                    curve.SetKeyValue(k, Avg(vn));
                }
                index++;
                if (index > samples - 1)
                    index = 0;
            }
        }



        /// <summary>
        /// No simulation state is kept for this layer.
        /// </summary>
        protected override LocomotionLegacyRuntimeData StoreSimulationState(TimeLong actionTime)
        {
                return null;


        }

        protected override void OnPostProcessInterupt()
        {
        }
    }
}
