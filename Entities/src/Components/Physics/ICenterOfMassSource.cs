using System.Numerics;

namespace Entities.Components.Physics
{
    /// <summary>
    /// Anything that gives a world-space centre of mass.
    /// </summary>
    public interface ICenterOfMassSource
    {
        Vector3 GetCenterOfMass();
    }
}
