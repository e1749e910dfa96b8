/*
 * MessagePack-serializable subclass of AnimationClip that adds no members and declares only an
 * empty public constructor.
 */
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Layers;
using Entities.Persistence.IWorld;
using MessagePack;


namespace Entities.Animation
{
    [MessagePackObject]
    public class MotionClip : AnimationClip
    {
        public MotionClip()
        {
        }
    }
}
