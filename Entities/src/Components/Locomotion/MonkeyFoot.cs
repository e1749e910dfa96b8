/*
 * Tracks where a character's foot touches the ground and pins that point while the foot is locked,
 * returning the root offset that keeps the foot in place. Update reads the transform and the
 * collider's lowest point each frame, and LockUpdate keeps a history of the last four lock and
 * release frames. PreUpdate stores a snapshot of the runtime data every 100 frames and
 * RetrieveRuntimeData restores one when playback goes back. The UpdateFootDown methods then use
 * the lock history to write speed ramps into leg position curves.
 */
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Components.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using EntityMathematics;

namespace Entities.Components.Locomotion
{
    public struct MonkeyFoot
    {
        /// <summary>
        /// Live state that the snapshots in _controlPoints copy from and restore into.
        /// </summary>
        private MonkeyFootRuntimeData data;
        private TransformComponent transform;
        private ICollider collider;

        private MonkeyFootRuntimeData[] _controlPoints;
        /// <summary>
        /// Number of frames covered by each snapshot; UpdateFootDown also uses it as its ramp
        /// length.
        /// </summary>
        private const int CONTROL_POINT_DURATION = 100;
        /// <summary>
        /// Index of the newest stored snapshot; -1 means none has been stored since Init.
        /// </summary>
        private int _currentControlPoint;

        public bool locked => data.locked;
        public int lockframe0 => data.lockframe0;
        public int lockframe1 => data.lockframe1;
        public int lockframe2 => data.lockframe2;
        public int lockframe3 => data.lockframe3;
        public bool snap => data.snap;
        public float snapSpacing => data.snapSpacing;

        public void Init(TransformComponent transform, int numberOfFrames, float SnapSpacing = 100)
        {
            this.transform = transform;
            collider = transform.entity.GetComponentWithInterface<ICollider>();

            // Runs before snapSpacing is assigned, so on a fresh struct it sees snapSpacing 0 and
            // puts the world point's Y at 0.
            Update();
            data.locked = false;
            data.snap = false;
            data.snapSpacing = SnapSpacing;

            var numberOfCtrlPoints = CalculateNumberOfCtrlPoints(numberOfFrames);
            _controlPoints = new MonkeyFootRuntimeData[numberOfCtrlPoints];
            GetRuntimeData(ref _controlPoints[0]);
            // Because the index is -1, the first PreUpdate at frame 0 overwrites slot 0 and
            // records it.
            _currentControlPoint = -1;
        }

        /// <summary>
        /// For example, 250 frames gives 250 / 100 + 1 = 3 snapshots, covering frames 0, 100 and
        /// 200.
        /// </summary>
        private int CalculateNumberOfCtrlPoints(int numberOfFrames) => numberOfFrames / CONTROL_POINT_DURATION + 1;

        public bool IsAllocatedForNumberOfFrames(int numberOfFrames)
        {
            var numberOfCtrlPoints = CalculateNumberOfCtrlPoints(numberOfFrames);
            return _controlPoints != null && _controlPoints.Length == numberOfCtrlPoints;
        }

        /// <summary>
        /// Restores only snapshots that were already stored (index at or below
        /// _currentControlPoint) and moves the current index back to it, so PreUpdate records again
        /// from the next index onward.
        /// </summary>
        public void RetrieveRuntimeData(int currentFrame)
        {
            var ctrlPointIndex = currentFrame / CONTROL_POINT_DURATION;
            
            if (ctrlPointIndex > _currentControlPoint)
            {
                return;
            }

            SetRuntimeData(_controlPoints[ctrlPointIndex]);
            _currentControlPoint = ctrlPointIndex;
        }

        public void Reset()
        {
            data.locked = false;
        }
        
        public void GetRuntimeData(ref MonkeyFootRuntimeData runtimeData)
        {
            runtimeData.locked = data.locked;
            runtimeData.lockframe0 = data.lockframe0;
            runtimeData.lockframe1 = data.lockframe1;
            runtimeData.lockframe2 = data.lockframe2;
            runtimeData.lockframe3 = data.lockframe3;
            runtimeData.snap = data.snap;
            runtimeData.snapSpacing = data.snapSpacing;
            runtimeData.localCollisionPoint = data.localCollisionPoint;
            runtimeData.worldCollisionPoint = data.worldCollisionPoint;
        }

        public void SetRuntimeData(MonkeyFootRuntimeData runtimeData)
        {
            data.locked = runtimeData.locked;
            data.lockframe0 = runtimeData.lockframe0;
            data.lockframe1 = runtimeData.lockframe1;
            data.lockframe2 = runtimeData.lockframe2;
            data.lockframe3 = runtimeData.lockframe3;
            data.snap = runtimeData.snap;
            data.snapSpacing = runtimeData.snapSpacing;
            data.localCollisionPoint = runtimeData.localCollisionPoint;
            data.worldCollisionPoint = runtimeData.worldCollisionPoint;
        }

        /// <summary>
        /// Only a change of state shifts the history: lockframe3 becomes the newest transition
        /// frame and lockframe0 the oldest. snap is true only on the frame the lock begins.
        /// </summary>
        public void LockUpdate(int currentFrame, bool isLocked)
        {
            var newLock = isLocked && !locked;
            var remove = !isLocked && locked;

            if (newLock || remove)
            {
                data.lockframe0 = data.lockframe1;
                data.lockframe1 = data.lockframe2;
                data.lockframe2 = data.lockframe3;
                data.lockframe3 = currentFrame;
            }
            
            data.snap = newLock;
            data.locked = isLocked;
        }

        /// <summary>
        /// Moves the pinned point along with a jump of the root, so a locked foot keeps its
        /// position relative to the root.
        /// </summary>
        public void Teleport(Vector3 amount)
        {
            data.worldCollisionPoint += amount;
        }

        public void PreUpdate(int currentFrame)
        {
            var ctrlPointIndex = currentFrame / CONTROL_POINT_DURATION;
            
            // Stores each slot once, going forward, and ignores frames past the last slot.
            if (ctrlPointIndex <= _currentControlPoint || ctrlPointIndex >= _controlPoints.Length)
            {
                return;
            }

            GetRuntimeData(ref _controlPoints[ctrlPointIndex]);
            _currentControlPoint = ctrlPointIndex;
        }

        public Vector3 Update(bool init = false)
        {
            var position = transform.position;
            var rotation = transform.rotation;
           
            var footPosition = collider.LowestPoint();
            var footOffset = footPosition - position;

            // The previous local contact point is turned into world space before it is
            // overwritten, so the locked branch can measure how the foot moved relative to the
            // root.
            var localCollisionPointWorldSpace = rotation.MultiplyWithVector(data.localCollisionPoint);
            data.localCollisionPoint = Quaternion.Inverse(rotation).MultiplyWithVector(footOffset);
            
            // An unlocked foot follows the collider. Y snaps to the grid: with spacing 100, a Y of
            // 149 rounds to 1 × 100 = 100. With init, Y becomes 0.
            if (init || !locked)
            {
                data.worldCollisionPoint = position + footOffset;
                data.worldCollisionPoint.Y = (snapSpacing > 0 && !init) ? Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) * snapSpacing : 0;
                data.locked = false;
            }
            else
            {
                // While locked, only the foot's motion relative to the root moves the pinned point
                // on X and Z.
                var rootMove = footOffset - localCollisionPointWorldSpace;
                data.worldCollisionPoint.X += rootMove.X;
                data.worldCollisionPoint.Z += rootMove.Z;
                data.worldCollisionPoint.Y = (snapSpacing > 0) ? Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) * snapSpacing : 0;
            }

            // This is the root position that puts the foot exactly on the pinned point. It is used
            // only while locked, and the first branch may have just cleared the lock.
            var footDownOffset = data.worldCollisionPoint - footOffset;
            var additiveRootOffset = locked ? footDownOffset : position;

            // Keeps the foot from going below zero. For example, footOffset.Y -90 with root Y 50
            // gives -40, so root Y becomes 90.
            if (additiveRootOffset.Y + footOffset.Y < 0)
                additiveRootOffset.Y = -footOffset.Y;

            data.worldCollisionPoint = additiveRootOffset + footOffset;
            data.worldCollisionPoint.Y = (snapSpacing > 0) ? Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) * snapSpacing : 0;

            return additiveRootOffset;
        }

        /// <summary>
        /// Runs only on the frame a lock starts. Then lockframe3 is that start, lockframe2 the
        /// previous release and lockframe1 the previous lock start. Half the horizontal step of the
        /// main curve at lockframe2 ramps up before that earlier lock, holds through it and ramps
        /// down after it. For example, with frames 0, 150, 300 and 320, the ramp runs up over
        /// 50..149, holds over 150..299 and runs down over 300..319.
        /// </summary>
        public void UpdateFootDown(Vector3Curve legPositionsMain, Vector3Curve legPositionsAdditive)
        {
            if (!snap)
                return;

            var lockFrames = new[] {lockframe0, lockframe1, lockframe2, lockframe3};

            var speed = legPositionsMain.GetKeyValue(lockFrames[2]) - legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[2] - 1));
            var halfSpeed = speed / 2f;
            halfSpeed.Y = 0;

            var deltaLockStart = Mathf.Max(lockFrames[0], lockFrames[1] - CONTROL_POINT_DURATION);
            for (var f = deltaLockStart; f < lockFrames[1]; f++)
            {
                var delta = Mathf.InverseLerp(deltaLockStart, lockFrames[1], f);
                legPositionsAdditive.AddKeyValue(f, halfSpeed * delta);
            }
            for (var f = lockFrames[1]; f < lockFrames[2]; f++)
            {
                legPositionsAdditive.AddKeyValue(f, halfSpeed);
            }
            var deltaLockEnd = Mathf.Min(lockFrames[2] + CONTROL_POINT_DURATION, lockFrames[3]);
            for (var f = lockFrames[2]; f < deltaLockEnd; f++)
            {
                var delta = Mathf.InverseLerp(lockFrames[2], deltaLockEnd, f);
                legPositionsAdditive.AddKeyValue(f, halfSpeed * (1 - delta));
            }
        }

        public void UpdateFootDown_forVision(Vector3Curve legPositionsMain, int FallOff = 250) 
        {
            if (!snap)
                return;

            var lockFrames = new[] { lockframe0, lockframe1, lockframe2, lockframe3 };

            // Unlike UpdateFootDown, the speed is measured across the whole earlier lock, from
            // lockframe1 - 1 to lockframe2, and is written into the main curve itself.
            var speed = legPositionsMain.GetKeyValue(lockFrames[2]) - legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[1] - 1));
            var halfSpeed = speed / 2f;
            halfSpeed.Y = 0;

            // endSpeed is the step into lockframe2 taken backwards; startSpeed is the step into
            // lockframe3. Neither has its Y cleared.
            var endSpeed = legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[2]-1)) - legPositionsMain.GetKeyValue(lockFrames[2]);
            var startSpeed = legPositionsMain.GetKeyValue(lockFrames[3]) - legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[3] - 1));

            var deltaLockStart = Mathf.Max(lockFrames[0], lockFrames[1] - FallOff);
            for (var f = deltaLockStart; f < lockFrames[1]; f++)
            {
                var delta = Mathf.InverseLerp(deltaLockStart, lockFrames[1], f);
                legPositionsMain.AddKeyValue(f, halfSpeed * delta);
            }
            for (var f = lockFrames[1]; f < lockFrames[2]; f++)
            {
                legPositionsMain.AddKeyValue(f, halfSpeed);
            }
            // Between release and the new lock, delta1 rises from 0 to 1 over the first FallOff
            // frames and delta2 over the last FallOff frames. This fades out halfSpeed + endSpeed
            // and fades in startSpeed.
            for (var f = lockFrames[2]; f < lockFrames[3]; f++)
            {
                var delta1 = Mathf.InverseLerp(lockFrames[2], Mathf.Min(lockFrames[2] + FallOff, lockFrames[3]), f);
                var delta2 = Mathf.InverseLerp(Mathf.Max(lockFrames[2], lockFrames[3] - FallOff), lockFrames[3], f);
                legPositionsMain.AddKeyValue(f, (halfSpeed + endSpeed) * (1 - delta2) + startSpeed * delta1);
            }
        }

        public void UpdateFootDown_forVision_Finish(Vector3Curve legPositionsMain, int FallOff = 250)
        {
            // Whatever FallOff is passed, the ramps below use 15 frames.
            FallOff = 15;
            var clipLength = legPositionsMain.keyCount-1;
            if (locked)
                return;

            // Runs only when the foot ends unlocked. The history shifts one place and the last key
            // index closes it, so the final lock period gets the constant segment and the rest of
            // the clip gets a decay ramp.
            var lockFrames = new[] { lockframe1, lockframe2, lockframe3, clipLength };

            var speed = legPositionsMain.GetKeyValue(lockFrames[2]) - legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[1] - 1));
            var halfSpeed = speed / 2f;

            var endSpeed = legPositionsMain.GetKeyValue(Mathf.Max(0, lockFrames[2] - 1)) - legPositionsMain.GetKeyValue(lockFrames[2]);
            
            halfSpeed.Y = 0;

            var deltaLockStart = Mathf.Max(lockFrames[0], lockFrames[1] - FallOff);
            for (var f = deltaLockStart; f < lockFrames[1]; f++)
            {
                var delta = Mathf.InverseLerp(deltaLockStart, lockFrames[1], f);
                legPositionsMain.AddKeyValue(f, halfSpeed * delta);
            }
            for (var f = lockFrames[1]; f < lockFrames[2]; f++)
            {
                legPositionsMain.AddKeyValue(f, halfSpeed);
            }
            for (var f = lockFrames[2]; f < lockFrames[3]; f++)
            {
                var delta1 = Mathf.InverseLerp(Mathf.Max(lockFrames[2], lockFrames[3] - FallOff), lockFrames[3], f);
                legPositionsMain.AddKeyValue(f, (halfSpeed + endSpeed) * (1 - delta1));
            }
        }
    }
}
