using EntityTypes;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Layers.Private
{
    /// <summary>
   /// An animation is used to replace the values from the other animations 
   /// and generate the new pose.
   /// </summary>
    public class ReplaceBlend : BlendMethod
    {
        public override float Evaluate(float value1, float value2) => value2;

        public override object Evaluate(object value1, object value2, bool scale) => value2;
        public override Quaternion Evaluate(Quaternion value1, Quaternion value2) => value2;

        public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale) => value2;

        public override Vector3 Evaluate(Vector3 value1, Vector3 value2) => value2;
        public override bool Evaluate(bool value1, bool value2) => value2;
    }
    
}
