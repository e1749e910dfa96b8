/*
 * Yields a fixed list of 15 constraint types in declaration order. Each enumeration restarts at
 * the first entry and returns the same sequence.
 */
using System;
using Entities.Animation.Constraints;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators.Exposed
{
	public class ConstraintTypesEnumerator : IEnumerable<Type>
	{
		/// <summary>
		/// Membership and order of the enumeration come only from this array, so callers receive
		/// the types exactly as listed here.
		/// </summary>
		private readonly Type[] items = {
			typeof(PositionConstraint),
			typeof(RotationConstraint),
			typeof(Rotation2Constraint),
			typeof(LocomotionConstraint), 
			typeof(SmartglovesConstraint), 
			typeof(HumanoidRetargetingConstraint), 
			typeof(SmartsuitProConstraint), 
			typeof(ToeBendConstraint), 
			typeof(TreadmillConstraint), 
			typeof(FaceRetargetingConstraint), 
			typeof(HumanoidControlRigConstraint),
			typeof(SimpleHandPoseConstraint),
			typeof(SmoothLiveConstraint),
			typeof(CollisionConstraint),
			typeof(RootTrackerConstraint)
		};

		public IEnumerator<Type> GetEnumerator()
		{
			foreach (var type in items)
			{
				yield return type;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
