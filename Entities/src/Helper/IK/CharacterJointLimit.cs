/*
 * Clamps a rotation relative to a stored rest pose, using AzimuthRotation.ApplyLimits with
 * per-axis Min and Max bounds and a chosen roll axis; Reset and ApplyLimitToTransfrom do nothing.
 */
using Entities.Components.Animation.IK;
using EntityMathematics.Extensions;
using System.Numerics;

namespace Entities.Helper.IK
{
	public class CharacterJointLimit : IRotationLimit
	{
		public Vector3 Min;
		public Vector3 Max;
		public Quaternion Rotation;
		private readonly AzimuthRotation.RollAxis _axis;

		public CharacterJointLimit(Quaternion rest, Vector3 min, Vector3 max, AzimuthRotation.RollAxis axis = AzimuthRotation.RollAxis.Z_FORWARD)
		{
			Rotation = rest;
			Min = min;
			Max = max;
			_axis = axis;
		}

		public void Reset() { }

		public Quaternion ApplyLimitLocal(Quaternion quaternion)
		{
			// The input is expressed relative to Rotation before limiting, then mapped back.
			return Rotation * AzimuthRotation.ApplyLimits(Quaternion.Inverse(Rotation) * quaternion, Min, Max, _axis);
		}

		public void ApplyLimitToTransfrom() { }
	}
}
