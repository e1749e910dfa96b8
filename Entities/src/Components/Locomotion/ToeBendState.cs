/*
 * Holds a position and a level per foot, in parallel arrays sized by the feet count.
 */
using System.Numerics;


namespace Entities.Components.Locomotion
{
	internal struct ToeBendState
	{
		public Vector3[] footposition;
		public float[] footLevel;

		public ToeBendState(int feetCount)
		{
			footposition = new Vector3[feetCount];
			footLevel = new float[feetCount];
		}

	}
}
