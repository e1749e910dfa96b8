/*
 * Runtime data record holding a hip position and hip velocity as mutable vectors.
 */
using System.Numerics;
using Entities.Animation.Layers.PostProcess;

namespace Entities.Animation.Layers.Private
{
    public class FootKinematicRuntimeData : BaseRuntimeData
    {
        public Vector3 hipPosition;
        public Vector3 hipVelocity;
    }
}
