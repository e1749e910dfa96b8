/*
 * Position handle for one transform component, offering X, Y and Z as its movable axes by default.
 */
using EntityTypes.Enums;
using Entities.Components;
using System.Numerics;

namespace StudioRuntimes.TransformHandles
{
    public interface ITransformHandle : IHandle<Vector3>
    {
        public TransformComponent TargetTransformComponent { get; }

        public TransformAxis AvailableAxes => TransformAxis.X | TransformAxis.Y | TransformAxis.Z;
    }
}
