/*
 * Declares the serializable base for the three kinds of constraint collection, and the three
 * concrete kinds. Callers work through the abstract members: adding constraints, looking them up
 * by id, index, type, interface or predicate, and evaluating them against animatables at a given
 * time with a blend method. The containers that wrap constraints can be inserted, moved and
 * removed by index. MessagePack resolves the concrete kind from a union tag. Each concrete kind
 * only closes TypedConstraintCollection over its own value type, curve, curve collection and
 * container types.
 */
using System;
using System.Collections.Generic;
using EntityTypes;
using Entities.Animation.Constraints;
using Entities.Abstractions.Helper;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Exceptions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;
using Time = EntityTypes.Time;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Constraints.Collection
{
    /// <summary>
    /// The union keys 0, 1 and 2 are written into the serialized data to pick the concrete type on
    /// read, so changing or reusing a key makes stored collections load as the wrong type.
    /// </summary>
    [MessagePackObject()]
    [Union(0, typeof(TimeConstraintCollection))]
    [Union(1, typeof(SpatialConstraintCollection))]
    [Union(2, typeof(RotationalConstraintCollection))]
    abstract public class ConstraintCollection
    {
        /// <summary>
        /// Excluded from serialization, so the count is never stored and must come from the
        /// collection's contents.
        /// </summary>
        [IgnoreMember]
        abstract public int count { get; }
        /// <summary>
        /// The time is passed as object, so a caller holding only this base type can evaluate any
        /// of the three concrete collections.
        /// </summary>
        abstract internal void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, object time, BlendMethod blendmethod);
        abstract public void AddConstraintInContainer(BaseConstraint constraint);
        abstract internal int IndexOfConstraint(Guid constraintId);
        abstract internal void MoveConstraintContainer(ConstraintContainer container, int index);
        abstract internal void RemoveConstraintContainer(ConstraintContainer constraintContainer);
        abstract internal void InsertConstraintContainer(ConstraintContainer constraintContainer, int index);
        abstract public BaseConstraint GetConstraintById(Guid constraintId);
        abstract public BaseConstraint GetConstraintByIndex(int index);
        abstract public BaseConstraint GetConstraintByType(Type type);
        abstract public T GetConstraintWithInterface<T>() where T : class;
        abstract public BaseConstraint[] GetConstraintsByType(Type type);
        abstract public T[] GetConstraintsByType<T>() where T : BaseConstraint;
        abstract public BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate);
        abstract internal ConstraintContainer GetConstraintContainerById(Guid constraintId);
        abstract internal ConstraintContainer GetConstraintContainerByIndex(int index);
        abstract internal Guid GetLastConstraintId();
        abstract internal ConstraintContainer GetLastConstraintContainer();
        abstract internal List<ConstraintContainer> GetConstraintContainersByConstrainedComponent(ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent);
        abstract public void Deserialize(IWorldOfEntities world);
    }

    /// <summary>
    /// Constraints whose values are Time, with time curves and time constraint containers.
    /// </summary>
    [MessagePackObject()]
    public class TimeConstraintCollection : TypedConstraintCollection<Time, TimeCurve, TimeCurveCollection, TimeConstraintContainer> { }


    /// <summary>
    /// Constraints whose values are System.Numerics.Vector3 positions, with spatial curves and
    /// containers.
    /// </summary>
    [MessagePackObject()]
    public class SpatialConstraintCollection : TypedConstraintCollection<Vector3, SpatialCurve, SpatialCurveCollection, SpatialConstraintContainer> { }


    /// <summary>
    /// Constraints whose values are System.Numerics quaternions, with rotational curves and
    /// containers.
    /// </summary>
    [MessagePackObject()]
    public class RotationalConstraintCollection : TypedConstraintCollection<System.Numerics.Quaternion, RotationalCurve, RotationalCurveCollection, RotationalConstraintContainer>
    {

    }
}
