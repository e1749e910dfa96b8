/*
 * Constraint container whose curves are keyed on Vector3 values instead of time. Deserialize only
 * restores the curve collection and ignores the world. Copy produces a container holding a copy of
 * the constraint.
 */
using System.Numerics;
using EntityTypes;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Components;
using Entities.Persistence.IWorld;
using MessagePack;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class SpatialConstraintContainer : TypedConstraintContainer<Vector3, SpatialCurve, SpatialCurveCollection>
    {
        public SpatialConstraintContainer() {}

        public override void Deserialize(IWorldOfEntities world)
        {
            curves.Deserialize();
        }

        public override ConstraintContainer Copy()
        {
            // The new container keeps its freshly initialized empty curve collections; only the
            // constraint is carried over.
            var ret = new SpatialConstraintContainer();
            ret.constraint = constraint.Copy();
            return ret;
        }
    }
}
