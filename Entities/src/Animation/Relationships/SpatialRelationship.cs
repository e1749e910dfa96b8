/*
 * Relationship driven by a Vector3 read from the target property. It reuses TypedRelationship's
 * lookup and passes, and only supplies vector-typed curve, constraint and action types and a
 * nearest-point spatial blend curve.
 */
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.SpatialCurves.NearestPointCurve;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers;
using Entities.Animation.Relationships;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;


namespace Entities.Animation.Relationships
{
    [MessagePackObject]
    public class SpatialRelationship : TypedRelationship<Vector3, SpatialCurve, SpatialCurveCollection,
        SpatialConstraintContainer, SpatialConstraintCollection, SpatialAction>
    {
        [Key("blendratio")] public override ICurveTypedEvaluater<Vector3, float> blend { get; set; } = new NearestPointSpatialFloatCurve();
    }
}
