using System.Numerics;

namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// A limit on how a joint may rotate: it clamps a local rotation, or the joint's own
    /// transform.
    /// </summary>
    public interface IRotationLimit
    {
        Quaternion ApplyLimitLocal(Quaternion quaternion);
        void ApplyLimitToTransfrom();
        void Reset();
    }
}
