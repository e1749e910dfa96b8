/*
 * Specializes the time-typed action for Vector3 values by binding it to the spatial curve, curve
 * collection and constraint types. Deserialization is extended so that the constraints are
 * restored against the same world as the base state.
 */
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using MessagePack;
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Persistence.IWorld;

namespace Entities.Animation.Actions
{
	[MessagePackObject]
	public class SpatialAction : TimeTypedAction<Vector3, SpatialCurve, SpatialCurveCollection, SpatialConstraintContainer, SpatialConstraintCollection>
	{

        public override IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1)
        {
            throw new NotImplementedException();
        }
        public override IAnimationCurve CreateSampledFCurveForType(Type type, EntityTypes.TimeLong startTime, double samplingRate, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) => throw new NotImplementedException();

        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            // The constraints are deserialized after the base step and with the same world, so the
            // base state is already restored when they run.
            constraints.Deserialize(world);
        }
    }
}
