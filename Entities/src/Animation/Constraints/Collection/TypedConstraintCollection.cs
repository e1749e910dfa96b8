/*
 * Stores the constraint containers for one time type and curve type, and implements the untyped
 * ConstraintCollection API by casting to the concrete container type. Each container wraps one
 * constraint. The containers list is serialized under "Containers", and its order is the
 * evaluation order because Evaluate visits the containers in sequence. Lookups go by constraint
 * guid, index or type. Move, insert and remove reject containers of another type with
 * ArgumentException. After loading, Deserialize passes the world to each container in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Generics;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence.IWorld;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Constraints.Collection
{
    [MessagePackObject]
    public abstract class TypedConstraintCollection<TimeType, CurveType, CurveCollectionType,
            ConstraintContainerType> : ConstraintCollection
        where CurveType : CurveWithTimeDimension<TimeType>
        where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
        where ConstraintContainerType : TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>, new()
    {
        /// <summary>
        /// The attribute names the listed constraint types and refers to methods by string, so
        /// renaming AddConstraintInContainer requires changing the string here as well.
        /// </summary>
        [Key("Containers")]
        [ExposedPropertyList(
            "Constraints",
            true,
            false,
            false,
            new[]
            {
                // Linear Constraints
                typeof(PositionConstraint),
                typeof(RotationConstraint),
                typeof(ParentConstraint),
                // Humanoid Constraints
                typeof(HumanoidRetargetingConstraint),
                typeof(FaceRetargetingConstraint),
                typeof(SimpleHandPoseConstraint),
                typeof(SmoothLiveConstraint),
                typeof(ConformActorProfileConstraint)
            },
            "AddConstraintInContainer",
            "GetFriendlyName"
        )]
        public readonly EventList<ConstraintContainerType> containers = new EventList<ConstraintContainerType>();

        [IgnoreMember]
        public override int count => containers.Count;

        public Type GetConstraintContainerType()
        {
            return typeof(ConstraintContainerType);
        }

        public Type GetTimeType()
        {
            return typeof(TimeType);
        }
        
        /// <summary>
        /// The new() constraint on ConstraintContainerType is what allows this parameterless
        /// creation.
        /// </summary>
        internal ConstraintContainerType CreateNewConstraintContainer()
        {
            return new ConstraintContainerType();
        }

        internal override void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, object time, BlendMethod blendmethod)
        {
            // The boxed time must be exactly TimeType; any other type throws InvalidCastException
            // at this cast.
            Evaluate(animatables, (TimeType) time, blendmethod);
        }

        internal void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, TimeType time, BlendMethod blendmethod)
        {
            foreach (var constraintContainer in containers)
            {
                constraintContainer.Evaluate(animatables, time, blendmethod);
            }
        }

        /// <summary>
        /// The constraint is wrapped in a fresh container and appended, so it is evaluated after
        /// every existing constraint.
        /// </summary>
        public override void AddConstraintInContainer(BaseConstraint constraint)
        {
            var container = CreateNewConstraintContainer();
            container.constraint = constraint;
            containers.Add(container);
        }

        internal override int IndexOfConstraint(Guid constraintId)
        {
            var container = GetConstraintContainerById(constraintId);
            return containers.IndexOf(container as ConstraintContainerType);
        }

        internal override Guid GetLastConstraintId()
        {
            // Returns the last container's own guid, not the guid of its constraint, which is what
            // the id lookups in this class match on.
            return GetLastConstraintContainer().guid;
        }

        internal override ConstraintContainer GetLastConstraintContainer()
        {
            return containers[containers.Count - 1];
        }

        internal override List<ConstraintContainer> GetConstraintContainersByConstrainedComponent(
            ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent)
        {
            var output = new List<ConstraintContainer>();
            foreach (var constraint in containers)
            {
                if (constraint.constraint.DoesConstraintReferenceComponent(animatables, entityComponent))
                    output.Add(constraint);
            }

            return output;
        }

        /// <summary>
        /// Remove runs before Insert, so index counts positions after removal. Moving A to index 2
        /// in [A,B,C] gives [B,C] and then [B,C,A].
        /// </summary>
        internal override void MoveConstraintContainer(ConstraintContainer constraintContainer, int index)
        {
            var container = constraintContainer as ConstraintContainerType;
            if (container != null)
            {
                containers.Remove(container);
                containers.Insert(index, container);
            }
            else
            {
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        /// <summary>
        /// A negative index, the default, appends; any other index inserts at that position.
        /// </summary>
        internal override void InsertConstraintContainer(ConstraintContainer constraintContainer, int index = -1)
        {
            var container = constraintContainer as ConstraintContainerType;
            if (container != null)
            {
                if (index < 0)
                    containers.Add(container);
                else
                    containers.Insert(index, container);
            }
            else
            {
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        internal override void RemoveConstraintContainer(ConstraintContainer container)
        {
            var constraintContainer = container as ConstraintContainerType;
            if (constraintContainer != null)
            {
                containers.Remove(constraintContainer);
            }
            else
            {
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        /// <summary>
        /// Matches on the wrapped constraint's guid and returns the first hit, or null when none
        /// matches.
        /// </summary>
        public override BaseConstraint GetConstraintById(Guid constraintId)
        {
            return containers?.Find(x => x.constraint.guid == constraintId)?.constraint;
        }

        /// <summary>
        /// Returns null when the index is at or past the end.
        /// </summary>
        public override BaseConstraint GetConstraintByIndex(int index)
        {
            if (containers != null && containers.Count > index)
            {
                return containers[index].constraint;
            }

            return null;
        }

        /// <summary>
        /// Compares exact runtime types, so subclasses of type are not matched. The generic
        /// overload below uses is and does include them.
        /// </summary>
        public override BaseConstraint GetConstraintByType(Type type)
        {
            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint?.GetType() == type)
                    {
                        return container.constraint;
                    }
                }
            }

            return null;
        }

        public override BaseConstraint[] GetConstraintsByType(Type type)
        {
            var outputCollection = new List<BaseConstraint>();

            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint?.GetType() == type)
                    {
                        outputCollection.Add(container.constraint);
                    }
                }
            }

            return outputCollection.ToArray();
        }

        public override T[] GetConstraintsByType<T>()
        {
            var outputCollection = new List<T>();

            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint is T t)
                    {
                        outputCollection.Add(t);
                    }
                }
            }

            return outputCollection.ToArray();
        }

        /// <summary>
        /// Returns the first constraint that implements T, or null; the as cast means T is a
        /// reference type.
        /// </summary>
        public override T GetConstraintWithInterface<T>()
        {
            return containers.FirstOrDefault(c => c.constraint is T)?.constraint as T;
        }

        public override BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate)
        {
            // The predicate sees each container's constraint, and the constraint itself is
            // returned.
            return containers?.Find(container => predicate.Invoke(container.constraint))?.constraint;
        }

        internal override ConstraintContainer GetConstraintContainerById(Guid constraintId)
        {
            return containers?.Find(x => x.constraint.guid == constraintId);
        }

        internal void RemoveConstraintById(Guid constraintId)
        {
            containers.Remove(containers.Find(x => x.constraint.guid == constraintId));
        }

        public EventList<ConstraintContainerType> GetConstraintConstainers()
        {
            // Returns the live list, not a copy, so a caller's edits change this collection
            // directly.
            return containers;
        }

        public override void Deserialize(IWorldOfEntities world)
        {
            containers.ForEach(c => c.Deserialize(world));
        }

        internal override ConstraintContainer GetConstraintContainerByIndex(int index)
        {
            // Both bounds are checked; any index outside them returns null instead of throwing.
            if (index >= 0 && index < containers.Count)
                return containers[index];
            return null;
        }
    }
}
