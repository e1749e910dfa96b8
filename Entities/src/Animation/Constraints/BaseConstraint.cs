/*
 * Defines the serialized base for animation constraints and a generic single-component
 * implementation. BaseConstraint holds the shared enforcement, active and layer flags plus an
 * identity Guid, and declares the Execute/DeExecute and indexed component-reference API that each
 * constraint implements. ComponentConstraint<T> stores one ConstraintComponentReference<T> and
 * routes every indexed get and set through TryGetConstraintComponentReferenceByIndex, so a
 * subclass can expose more references by overriding that one method. CollisionConstraint resolves
 * each referenced transform to a collider, adding a capsule where none exists, and hands the whole
 * set to the collision solver in one call per Execute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using static Entities.Animation.AnimatableReference;
using Entities.Components;
using Entities.Components.Animation;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics.Extensions;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// The integer in each Union attribute is the discriminator MessagePack writes to identify the
    /// concrete constraint type, so existing entries must keep their numbers and a new subtype
    /// needs an unused one.
    /// </summary>
    [Union(0, typeof(PositionConstraint))]
    [Union(1, typeof(RotationConstraint))]
    [Union(3, typeof(Rotation2Constraint))]
    [Union(5, typeof(LocomotionConstraint))]
    [Union(6, typeof(SmartglovesConstraint))]
    [Union(7, typeof(HumanoidRetargetingConstraint))]
    [Union(8, typeof(SmartsuitProConstraint))]
    [Union(9, typeof(ToeBendConstraint))]
    [Union(10, typeof(TreadmillConstraint))]
    [Union(11, typeof(ParentConstraint))]
    [Union(12, typeof(FaceCaptureConstraint))]
    [Union(13, typeof(FaceRetargetingConstraint))]
    [Union(14, typeof(HumanoidControlRigConstraint))]
    [Union(16, typeof(MediaPipeDotsConstraint))]
    [Union(17, typeof(MediaPipeDotsToSkeletonConstraint))]
    [Union(18, typeof(LocomotionLegacyConstraint))]
    [Union(19, typeof(SimpleHandPoseConstraint))]
    [Union(20, typeof(SmoothLiveConstraint))]
    [Union(21, typeof(ConformActorProfileConstraint))]
    [Union(22, typeof(SkeletalLiveInputConstraint))]
    [Union(23, typeof(CollisionConstraint))]
    [Union(24, typeof(SmartglovesCoilProConstraint))]
    [Union(25, typeof(FootKinematicConstraint))]
    [Union(26, typeof(VisionLandmarksConstraint))]
    [Union(27, typeof(VisionLandmarksToSkeletonConstraint))]
    [Union(28, typeof(RootTrackerConstraint))]
    [MessagePackObject]
    public abstract class BaseConstraint
    {
        /// <summary>
        /// Equals the name of the enforcement field below.
        /// </summary>
        public const string ENFORCEMENT_PROPERTY = "enforcement";
        #region

        [Key("Enforcement")]
        [ExposedProperty("Enforcement")]
        public float enforcement;

        [MessagePack.Key("ApplyInLayerImmediately")]
        [ExposedProperty("Apply In Layer")]
        public bool ApplyInLayerImmediately;

        #endregion

        #region Properties

        /// <summary>
        /// The constructor assigns a freshly generated value; SetGuid can replace it from inside
        /// the assembly.
        /// </summary>
        [Key("guid")] public Guid guid { get; protected set; }

        [MessagePack.Key("ActiveConstraint")]
        [ExposedProperty("Active")]
        public bool isConstraintActive = true;

        [IgnoreMember]
        public abstract string FriendlyName { get; }

        #endregion

        public BaseConstraint()
        {
            guid = GuidFactory.GenerateUniqueGuid();
        }

        internal void SetGuid(Guid newguid)
        {
            guid = newguid;
        }

        /// <summary>
        /// Zero and Snap default to doing nothing, so subtypes override only the ones they need.
        /// </summary>
        public virtual void Zero() { }

        public virtual void Snap(ReadOnlySpan<BaseAnimatableReference> animatables) { }

        public abstract void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false);

        public abstract void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables);

        public abstract bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference> animatables ,EntityComponent entityComponent);

        public abstract void InternalResetProperties();

        internal virtual void InternalEvaluateProperties(ReadOnlySpan<BaseAnimatableReference> actionObjects, TimeLong time) { }

        [IgnoreMember]
        public abstract int componentCount { get; }

        /// <summary>
        /// Reports empty strings by default; ComponentConstraint overrides it to return its
        /// constrainedComponent path and key.
        /// </summary>
        public virtual void GetComponentReference(out string componentPath, out string animatableKey)
        {
            componentPath = "";
            animatableKey = "";
        }

        /// <summary>
        /// Set the component reference with this paths.
        /// </summary>
        /// <param name="componentPath">the new component path.</param>
        /// <param name="animatableKey">the new target animatble key.</param>

        public abstract void SetComponentReference(string componentPath, string animatableKey);

        /// <summary>
        /// Copy a component reference by index to this constraint.
        /// </summary>
        /// <param name="index">the component index</param>
        /// <param name="baseConstraint">the constraint with component reference to copy.</param>

        public void CopyComponentReference(int index, BaseConstraint baseConstraint)
        {
            // Reads the reference at the same index from the source and writes it here, with
            // string.Copy giving this constraint its own string instances. With
            // ComponentConstraint on both sides, an index the source lacks yields empty strings,
            // so copying index 1 from a one-reference source into a target that has index 1 clears
            // the target's path and key there.
            baseConstraint.GetComponentReference(index, out string componentPath, out string animatableKey);
            SetComponentReference(index, string.Copy(componentPath), string.Copy(animatableKey));
        }

        public abstract Type GetConstraintComponentType();

        /// <summary>
        /// Throws unless a subtype overrides it.
        /// </summary>
        public virtual Type GetSourceComponentType(int index) => throw new NotImplementedException();

        public void SetIsActive(bool isActive)
            => isConstraintActive = isActive;

        /// <summary>
        /// Set the constraint component reference by index on the component from the animatable array.
        /// </summary>
        /// <param name="index">the component index.</param>
        /// <param name="componentPath">the path in the constrained object.</param>
        /// <param name="animatablekey">the animatble key of the constrained object in the animatble array.</param>

        public abstract bool SetComponentReference(int index, string componentPath, string animatablekey);

        /// <summary>
        /// Get the constraint component reference by index on the component from the animatable array.
        /// </summary>
        /// <param name="index">the component index.</param>
        /// <param name="componentpath">the path in the constrained object.</param>
        /// <param name="animatablekey">the animatble key of the constrained object in the animatble array.</param>

        public abstract bool GetComponentReference(int index, out string componentpath, out string animatablekey);

        public abstract BaseConstraint Copy();

    }

    /// <summary>
    /// Each Execute gathers one collider for every component reference that resolves and passes the
    /// whole set to Collision.SolveCollisions in a single call.
    /// </summary>
    public class CollisionConstraint : MultiComponentConstraint<Entities.Components.TransformComponent>
    {
        [IgnoreMember] public override string FriendlyName => "Collision Constraint";

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            // Rebuilt on every Execute; indices whose reference cannot be fetched are skipped, so
            // the array can be shorter than componentCount.
            var colliders = new List<Entities.Components.Physics.ICollider> { };
            for (var i = 0; i < componentCount; i++)
            {

                if (!TryGetConstraintComponentReferenceByIndex(i, out IConstraintComponentReference constraintComponentReference))
                    continue;

                var c = constraintComponentReference.GetReferencedEntityComponent(animatables) as TransformComponent;
                
                //-- Tries to get the collider component
                var targetCollider = c.entity.GetComponentWithInterface<Entities.Components.Physics.ICollider>();

                // The capsule is added to the entity itself, so later executions find it through
                // GetComponentWithInterface instead of creating another.
                if (targetCollider == null)
                {
                    // A thin capsule is added along the bone from this joint to its first child:
                    // centred halfway, as long as the child offset, radius 0.008. A joint with no
                    // child gets one of no length, on the joint.
                    var cap = c.entity.AddComponent<Entities.Components.Physics.CapsuleColliderComponent>();
                    var child = c.childCount > 0 ? c.GetChild(0).localPosition : default;
                    cap.Center = child / 2;
                    cap.Radius = 0.008f;
                    cap.Height = child.Magnitude();
                    cap.Direction = 1; //-- Y axis
                    targetCollider = cap;
                }

                colliders.Add(targetCollider);
            }

            Entities.Physics.Collision.SolveCollisions(colliders.ToArray(), 10);
        }
    }

    #region Component Constraint

    /// <summary>
    /// Base for constraints that drive one component of type T, located by the path and animatable
    /// key held in constrainedComponent.
    /// </summary>
    [MessagePackObject]
    public abstract class ComponentConstraint<T> : BaseConstraint
        where T : EntityComponent
    {
        /// <summary>
        /// Not serialized; created in the constructor and used only to log out-of-range index
        /// requests.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        public ComponentConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<ComponentConstraint<T>>();
        }

        /// <summary>
        /// Starts as a new, empty reference, so a freshly built constraint can have its path and
        /// key set straight away.
        /// </summary>
        [Key("ConstrainedComponent")]
        [ExposedProperty("Constrained Component")]
        public ConstraintComponentReference<T> constrainedComponent { get; set; } = new ConstraintComponentReference<T>();

        /// <summary>
        /// Writes constrainedComponent directly rather than going through
        /// TryGetConstraintComponentReferenceByIndex, so it targets the primary reference even in
        /// subclasses that expose more.
        /// </summary>
        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            constrainedComponent.componentPath = componentpath;
            constrainedComponent.animatableKey = animatablekey;
        }

        public override void GetComponentReference(out string componentPath, out string animatableKey)
        {
            componentPath = constrainedComponent.componentPath;
            animatableKey = constrainedComponent.animatableKey;
        }

        /// <summary>
        /// Index 0 maps to constrainedComponent; any other index returns false yet still hands out
        /// constrainedComponent, so callers must check the result. The indexed Get and Set methods
        /// below follow whatever this returns.
        /// </summary>
        protected virtual bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            componentreference = constrainedComponent;
            return (index == 0);
        }

        /// <summary>
        /// Uses reflection to test every member whose declared type is
        /// IConstraintComponentReference or a type that implements it.
        /// </summary>
        public override bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent)
        {
            //-- Lazy Search
            IEnumerable<MemberInfo> componentReferences = ReflectionHelper.GetAllMembers(GetType(), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            // Returns on the first member whose resolved component equals the argument under ==;
            // every matching member is resolved against the given animatables on each call.
            foreach (MemberInfo member in componentReferences)
            {
                if (typeof(IConstraintComponentReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                {
                    if ((ReflectionHelper.GetValue(member, this) as IConstraintComponentReference).GetReferencedEntityComponent(animatables) == entityComponent) return true;
                }
            }
            return false;
        }

        public override Type GetConstraintComponentType() => typeof(T);

        /// <summary>
        /// Only enforcement is reset, to full strength 1; the other fields keep their values.
        /// </summary>
        public override void InternalResetProperties()
        {
            enforcement = 1f;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables) { }

        /// <summary>
        /// An out-of-range index leaves every reference untouched, logs at Information level and
        /// returns false.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out IConstraintComponentReference componentreference))
            {
                componentreference.componentPath = componentpath;
                componentreference.animatableKey = animatablekey;
                return true;
            }
            else
            {
                _logger.Information($"Set Index '{index}' is out of bounds");
                return false;
            }
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out IConstraintComponentReference componentreference))
            {
                componentpath = componentreference.componentPath;
                animatablekey = componentreference.animatableKey;
                return true;
            }
            else
            {
                _logger.Information($"Get Index '{index}' is out of bounds");
                // Empty strings rather than null, so callers such as CopyComponentReference can
                // pass them straight on.
                componentpath = "";
                animatablekey = "";
                return false;
            }
        }

        public override BaseConstraint Copy()
        {
            // MemberwiseClone is shallow: the copy keeps the same guid and shares other
            // reference-type fields, so constrainedComponent is replaced with its own copy to keep
            // edits to the clone's reference from reaching the original.
            var copy = this.MemberwiseClone() as ComponentConstraint<T>;
            copy.constrainedComponent = constrainedComponent.Copy() as ConstraintComponentReference<T>;
            return copy;
        }

    }
    #endregion
}
