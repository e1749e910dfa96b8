/*
 * Abstract MessagePack-serializable holder for a BaseConstraint that exposes its guid and curve
 * collections. Subclasses supply the curves, deserialization against a world, and copying.
 */
namespace Entities.Animation.Constraints;

using System;
using EntityTypes.ExposedDetails.Attributes;
using AnimXCurves.Collections;
using Curves.Collection;
using Entities.Persistence.IWorld;
using MessagePack;

/// <summary>
/// Union keys 0 to 2 pick the concrete subclass in serialized data, so existing keys must keep
/// their numbers.
/// </summary>
[MessagePackObject(false)]
[Union(0, typeof(TimeConstraintContainer))]
[Union(1, typeof(SpatialConstraintContainer))]
[Union(2, typeof(RotationalConstraintContainer))]
public abstract class ConstraintContainer
{
    [Key("constraint")]
    [ExposedProperty("Constraint")]
    public BaseConstraint constraint;

    [IgnoreMember]
    public Guid guid => constraint.guid;

    [IgnoreMember]
    public abstract CurveCollection     baseCurves  { get; }

    [IgnoreMember]
    public abstract AnimationCurveCollection baseXCurves { get; }

    public abstract void    Deserialize (IWorldOfEntities world);

    public abstract ConstraintContainer     Copy        ();
}
