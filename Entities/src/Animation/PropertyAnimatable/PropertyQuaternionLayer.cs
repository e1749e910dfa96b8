/*
 * Quaternion-valued layer type that adds no members of its own.
 */
using System.Numerics;
using Entities.Animation.AnimXCurves;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable
{
    public class PropertyQuaternionLayer : PropertyAnimatableLayer<Quaternion>
    {
    }
}
