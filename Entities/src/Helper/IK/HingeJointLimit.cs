/*
 * Restricts a joint to twist about Axis, optionally clamped to an angle range stored in radians.
 * ApplyLimitLocal keeps state between calls: the angle accumulates in _lastAngle, so each call
 * measures only the change since the previous one, and Reset sets it back to zero.
 */
using Entities.Components.Animation.IK;
using EntityMathematics;
using EntityMathematics.Extensions;
using System.Numerics;

namespace Entities.Helper.IK
{
	public class HingeJointLimit : IRotationLimit
	{
		public Vector3 Axis;
		public Vector3 SecondaryAxis;
		public bool _freeDOF;
		private readonly float _min;
		private readonly float _max;
		public float Rotation;

		public float GetMinInDegrees() => _min * 57.29578f;

		public float GetMaxInDegrees() => _max * 57.29578f;

		float _lastAngle = 0;

		public HingeJointLimit(Vector3 axis, Vector3 secondaryAxis, bool freeDOF, float minInDegrees = -180, float maxInDegrees = 180)
		{
			Axis = axis;
			SecondaryAxis = secondaryAxis;
			_min = minInDegrees * 0.017453292f;
			_max = maxInDegrees * 0.017453292f;
			_freeDOF = freeDOF;
		}


		public void Reset() { _lastAngle = 0; }

		public Quaternion ApplyLimitLocal(Quaternion quaternion)
		{
			//global rotation of joint
			var parentToJointQuaternionGlobal = quaternion.MultiplyWithVector(Axis).FromToRotation(Axis) * quaternion;

			if (_freeDOF) return parentToJointQuaternionGlobal;

			var inverse = Quaternion.Inverse(Quaternion.CreateFromAxisAngle(Axis, _lastAngle) * QuaternionExtensions.LookRotation(SecondaryAxis, Axis));
			var local = (inverse * parentToJointQuaternionGlobal).MultiplyWithVector(SecondaryAxis);
			// Angle in the local XZ plane, measured from +Z toward +X; local (1, 0, 1) gives π/4.
			var measuredAngle = (float)System.Math.Atan2(local.X, local.Z);

			_lastAngle = Mathf.Clamp(_lastAngle + measuredAngle, _min, _max);

			return Quaternion.CreateFromAxisAngle(Axis, _lastAngle);
		}



		public void ApplyLimitToTransfrom()
		{
			throw new System.NotSupportedException();
		}
	}
}
