/*
 * Vector3 specialisation of PropertyAnimatableLayer, adding only a parameterless constructor.
 */
using System.Numerics;
using Curve = Entities.Animation.AnimXCurves.Vector3Curve;
namespace Entities.Animation.PropertyAnimatable
{
	public class PropertyVector3Layer : PropertyAnimatableLayer<Vector3>
	{
		public PropertyVector3Layer() : base()
		{
		}
	}
}
