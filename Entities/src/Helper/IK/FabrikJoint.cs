/*
 * Data types for an iterative IK solver over a transform hierarchy. JointContainer and
 * KinematicJoint hold a joint's hierarchy indices, its cached world position and rotation, the
 * target the solver moves it toward, and per-joint settings. ResetTransform reloads the cache from
 * the live transform and resets targets to the current pose. The Calculate and Apply relative
 * pairs capture a rotation offset between the cached pose and the transform, then blend it back by
 * a factor. KinematicParameters holds serializable solver settings, and RigidJointLimit pins a
 * joint to one fixed rotation.
 */
using System;
using System.Numerics;
using Entities.Components.Animation.IK;
using Entities.Extensions;
using EntityMathematics.Extensions;
using EntityTypes;

namespace Entities.Helper.IK
{
    #region JointContainer

    /// <summary>
    /// Mutable per-joint hierarchy record. The constructor fills only the transform and its child
    /// count, leaving parentIndex and childindex at -1 for the caller to set.
    /// </summary>
    internal class JointContainer
    {
        public ITransform transform;
        /// <summary>
        /// -1 marks a joint with no parent.
        /// </summary>
        public int parentIndex = -1;
        public int childcount = 0;
        public int childindex = -1;

        internal JointContainer(ITransform transform, int index)
        {
            this.transform = transform;
            childcount = transform.childCount;
        }
    }

    #endregion

    #region KinematicJoint

    /// <summary>
    /// Value type, so a joint read out of an array is a separate copy and changes to it do not
    /// reach the stored joint unless it is written back.
    /// </summary>
    public struct KinematicJoint
    {
        //======================================
        // Settings
        //======================================
        private ITransform _transform;

        public ITransform transform
        {
            // The readonly getter lets readonly members such as Pivot and localRotation read the
            // transform without a defensive copy.
            readonly get => _transform;
            internal set => _transform = value;
        }

        public int parentIndex;
        public int childcount;
        public int childindex;

        // Actual position

        /// <summary>
        /// world position
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localPivot;

        // Modified during solving

        public Vector3 targetPosition;
        public Quaternion targetRotation;
        public bool solvePosition;
        public bool solveRotation;
        public byte SpineGroup;

        public bool SpineJoint => SpineGroup > 0;

        // Static

        public float Stiffness;

        public Vector3 localPosition;
        public Vector3 localEndPosition;

        public Quaternion referenceRotation;

        //This is the magnitude from the local position, avoiding recalculations. Updated on ResetTransform
        public float LocalPositionMagnitude;


        public Vector3 relativePosition;
        public Quaternion relativeRotation;

        private IRotationLimit _rotationLimit;

        /// <summary>
        /// World-space pivot: the local pivot offset rotated by the cached world rotation and added
        /// to the cached position.
        /// </summary>
        public readonly Vector3 Pivot => position + NumericsExtension.MultiplyWithVector(rotation, localPivot);

        /// <summary>
        /// Read live from the transform, unlike the cached position and rotation.
        /// </summary>
        public readonly Quaternion localRotation => transform.localRotation;

        /// <summary>
        /// Takes the transform, child count and child index from the container and keeps the
        /// current parentIndex, then reloads the cached pose and targets.
        /// </summary>
        internal void Set(JointContainer container)
        {
            transform = container.transform;
            childcount = container.childcount;
            childindex = container.childindex;
            ResetTransform();
        }

        /// <summary>
        /// Starts as a root, with parentIndex -1 and childindex 0, and with no pivot, stiffness,
        /// rotation limit or relative offset; ResetTransform then refreshes the pose values.
        /// </summary>
        internal KinematicJoint(ITransform referencetransform)
        {
            //Structural Data
            transform = referencetransform;
            parentIndex = -1;
            childindex = 0;
            childcount = transform.childCount;

            //World Position Data
            position = transform.GetWorldPosition();
            rotation = transform.GetWorldRotation();
            // The local offset is scaled by the parent's uniform scale; e.g. (0,1,0) under a
            // parent with scale 2 gives (0,2,0) and LocalPositionMagnitude 2.
            if (transform.parent != null) localPosition = transform.parent.uniformScale * transform.localPosition;
            else localPosition = transform.localPosition;

            //Target Modifying Data
            targetPosition = position;
            targetRotation = rotation;
            solvePosition = false;
            solveRotation = false;
            SpineGroup = 0;
            RotationLimit = null;
            localPivot = Vector3.Zero;

            // Set only here and not in ResetTransform, so it keeps the local rotation from
            // construction.
            referenceRotation = transform.localRotation;

            localEndPosition = Vector3.Zero;
            LocalPositionMagnitude = localPosition.Magnitude();
            Stiffness = 0;
            relativePosition = Vector3.Zero;
            relativeRotation = Quaternion.Identity;
            ResetTransform();
        }

        public IRotationLimit RotationLimit
        {
            readonly get => _rotationLimit;
            internal set => _rotationLimit = value;
        }

        // Update values from connected transform
        public void ResetTransform()
        {
            // Refreshes position, rotation, the scaled local offset and its cached length, and
            // drops any pin by setting targets to the current pose; the solve flags are left
            // unchanged.
            position = transform.GetWorldPosition();
            rotation = transform.GetWorldRotation();
            if (transform.parent != null) localPosition = transform.parent.uniformScale * transform.localPosition;
            else localPosition = transform.localPosition;
            LocalPositionMagnitude = localPosition.Magnitude();
            targetPosition = position;
            targetRotation = rotation;
        }

        public void CalculateRelativeGlobalTransform(Vector3 parentPosition, Quaternion parentRotation)
        {
            // relativePosition is the live world position minus the cached one; relativeRotation
            // combines the inverse live world rotation with the cached rotation expressed relative
            // to parentRotation.
            relativePosition = transform.GetWorldPosition() - position;
            Quaternion invertedParentRotation = parentRotation.Invert();
            Quaternion ParentDifference = invertedParentRotation * rotation;

            relativeRotation = transform.GetWorldRotation().Invert() * ParentDifference;
        }

        public void CalculateRelativeLocalTransform(Vector3 parentPosition, Quaternion parentRotation)
        {
            // Same as the global form but compares the live local position and rotation; the
            // parent difference still uses the cached world rotation.
            relativePosition = transform.localPosition - localPosition;
            Quaternion invertedParentRotation = parentRotation.Invert();
            Quaternion parentDifference = invertedParentRotation * rotation;

            relativeRotation = transform.localRotation.Invert() * parentDifference;
        }

        public void ApplyRelativeGlobalTransform(Vector3 parentPosition, Quaternion parentRotation, float factor)
        {
            // Factor 0 applies the full stored offset and factor 1 applies none, leaving the
            // rotation unchanged; only the rotation is written back.
            Quaternion interpolatedRotation = Quaternion.Lerp(relativeRotation, Quaternion.Identity, factor);
            Quaternion finalRotation = Quaternion.Normalize(transform.GetWorldRotation() * interpolatedRotation);
            transform.SetWorldRotation(finalRotation);
        }

        public void ApplyRelativeLocalTransform(Vector3 parentPosition, Quaternion parentRotation, float factor)
        {
            Quaternion interpolatedRotation = Quaternion.Lerp(relativeRotation, Quaternion.Identity, factor);
            // Normalize keeps the product at unit length before it is written back to the
            // transform.
            Quaternion finalRotation = Quaternion.Normalize(transform.localRotation * interpolatedRotation);
            transform.SetLocalRotation(finalRotation);
        }

        public void ResetPin()
        {
            // Unpins the joint: targets return to the cached pose and both solve flags clear, so
            // ErrorSquared then reports 0.
            targetPosition = position;
            targetRotation = rotation;
            solvePosition = false;
            solveRotation = false;
        }

        public bool HasRotationLimit()
        {
            return RotationLimit != null;
        }

        public Quaternion SolveLimit(Quaternion target)
        {
            // Without a limit the target passes through unchanged.
            return RotationLimit != null ? RotationLimit.ApplyLimitLocal(target) : target;
        }

        // Return square distance between targetPosition and actual posiiton

        public float ErrorSquared()
        {
            // Only joints pinned by position contribute; e.g. a target 0.03 units from the cached
            // position gives 0.0009.
            if (solvePosition) return Vector3.DistanceSquared(targetPosition, position);
            return 0f;
        }

        // Return angle from limit on localrotation
        public float LimitError()
        {
            // Zero when there is no limit or for a root joint; otherwise it is the angle between
            // the live local rotation and its limited version, which is 0 when the rotation is
            // already inside the limit.
            if (RotationLimit == null) return 0f;
            if (parentIndex < 0) return 0f;
            Quaternion limit = RotationLimit.ApplyLimitLocal(localRotation);
            return localRotation.Angle(limit);
        }
    }

    #endregion

    #region KinematicParamaeters

    /// <summary>
    /// MessagePackObject(true) keys serialized members by name, so renaming a field changes its
    /// stored key.
    /// </summary>
    [MessagePack.MessagePackObject(true)]
    public class KinematicParameters
    {
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Maximum FABRIK Iterations")]
        public int MaximumFabrikIterations = 25;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Maximum CCD Iterations")]
        public int MaximumCCDIterations = 0;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("FABRIK Error Tolerance")]
        public float FabrikErrorTolerance = 0.001f;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("CCD Error Tolerance")]
        public float CCDErrorTolerance = 0.02f;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("SmoothOut Spine")]
        public bool SmoothOutSpine = true;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Do PreAim")]
        public bool doPreAim = true;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Use Rotation Limits")]
        public bool UseRotationLimits = false;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Do Stiffness")]
        public bool doJointStiffness = true;

        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Debug Break")]
        public int DebugBreakStep = -1;
    }

    #endregion

    #region RigidJointLimit

    /// <summary>
    /// Rotation limit that ignores its input and always returns the stored rotation, locking the
    /// joint to one orientation; LimitError on such a joint is the angle from that rotation.
    /// </summary>
    public class RigidJointLimit : IRotationLimit
    {
        internal Quaternion rotation;

        public Quaternion ApplyLimitLocal(Quaternion quaternion) => rotation;

        public RigidJointLimit(Quaternion rotation)
        {
            this.rotation = rotation;
        }

        #region Implementation of IRotationLimit

        public void ApplyLimitToTransfrom() => throw new NotImplementedException();
        public void Reset() => throw new NotImplementedException();

        #endregion
    }

    #endregion
}
