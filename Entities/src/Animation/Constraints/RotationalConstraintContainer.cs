/*
 * Holds quaternion-valued curves together with a constraint. Deserialize passes the call on to the
 * curve collection, and Copy builds a new container that carries over only a copy of the
 * constraint.
 */
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;
using MessagePack;
using Entities.Persistence.IWorld;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class RotationalConstraintContainer : TypedConstraintContainer<System.Numerics.Quaternion, RotationalCurve, RotationalCurveCollection>
    {
        public RotationalConstraintContainer() { }
        
        public override void Deserialize(IWorldOfEntities world)
        {
            curves.Deserialize();
        }

        public override ConstraintContainer Copy()
        {
            var t = new RotationalConstraintContainer();
            t.constraint = (BaseConstraint)constraint.Copy();
            return t;
        }
    }
}
