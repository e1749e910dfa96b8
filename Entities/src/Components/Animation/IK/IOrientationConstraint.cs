using System.Numerics;

namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// Gives the world orientation an IK joint should take.
    /// </summary>
    public interface IOrientationConstraint
    {
        Quaternion TargetOrientation();
    }
}
