/*
 * Relationship driven by a Quaternion read from the target property. Value lookup and path
 * validation come unchanged from TypedRelationship; this type sets only the quaternion-typed
 * curve, collection, constraint and action types and its blend-ratio evaluator.
 */
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Curves.RotationalCurves.NearestPointCurve;
using Entities.Animation.Curves.SpatialCurves.NearestPointCurve;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers;
using Entities.Animation.Relationships;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;


namespace Entities.Animation.Relationships
{
    /// <summary>
    /// Blend ratio for a quaternion-driven relationship; a nearest-point rotational curve maps the
    /// driving rotation to the float weight that GetBlend scales by Enforcement.
    /// </summary>
    [MessagePackObject]
    public class RotationalRelationship : TypedRelationship<Quaternion, RotationalCurve, RotationalCurveCollection,
        RotationalConstraintContainer, RotationalConstraintCollection, RotationalAction>
    {
        [Key("blendratio")] public override ICurveTypedEvaluater<Quaternion, float> blend { get; set; } = new NearestPointRotationalFloatCurve();
    }
}
