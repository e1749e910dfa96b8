/*
 * Constraint container whose curves are keyed on Time. It can be created empty or around an
 * existing constraint. Deserialize only restores the curves, and Copy carries over a copy of the
 * constraint.
 */
using EntityTypes;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Components;
using Entities.Persistence.IWorld;
using MessagePack;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class TimeConstraintContainer : TypedConstraintContainer<Time, TimeCurve, TimeCurveCollection>
    {
        public TimeConstraintContainer() {}
        public TimeConstraintContainer(BaseConstraint constraint)
        {
            this.constraint = constraint;
        }

        public override void Deserialize(IWorldOfEntities world)
        {
            curves.Deserialize();
        }

        public override ConstraintContainer Copy()
        {
            // Only the constraint is copied; the new container starts with the empty curve
            // collections from its initializers.
            var ret = new TimeConstraintContainer()
            {
                constraint = constraint.Copy(),
            };
            return ret;
        }
    }
}
