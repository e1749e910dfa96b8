/*
 * Poses a humanoid's hip and legs from the targets stored on its HumanoidControlRigComponent.
 * Execute runs only when the constraint is active or forced, resolves the humanoid, and logs at
 * verbose level if it is not found. Run builds an IKbody on first use and keeps it, maps the foot
 * and hip targets through the hip's parent transform, moves the hip, then solves both legs with
 * ApplyKinematics.
 */
using System;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using MessagePack;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Serilog;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// With MessagePackObject(false) members need explicit keys; the logger and the cached IK body
	/// are marked IgnoreMember and are not serialized.
	/// </summary>
	[MessagePackObject(false)]
	public class HumanoidControlRigConstraint : ComponentConstraint<HumanoidComponent>
	{
		[IgnoreMember]
		private readonly ILogger _logger;
		
		public HumanoidControlRigConstraint()
		{
			_logger = Entities.Abstractions.Helper.Logger.GetLogger<HumanoidControlRigConstraint>();
		}

		public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
		{
			if (!forceExecute && !isConstraintActive)
				return;

			var humanoid = constrainedComponent.GetReferencedComponent(actionObjects);
			if (humanoid != null)
			{
				Run(humanoid);
			}
			else
			{
				_logger.Verbose("ControlRigConstraint.constrainedComponent: Could not find component " + constrainedComponent.fullPath + " for Constraint.");
			}
		}

		[IgnoreMember]
		public override string FriendlyName => "Humanoid Control Rig";

		[IgnoreMember]
		public override int componentCount => 1;

		[IgnoreMember]
		private IKbody ikBody = null;

		/// <summary>
		/// The IKbody is built from the first humanoid resolved and reused on every later run.
		/// </summary>
		private void Run(HumanoidComponent humanoid)
		{
			if (ikBody == null)
			{
				ikBody = new IKbody(humanoid);
			}

			// Perform IK for legs

			var controlRig = humanoid.entity.GetComponent<HumanoidControlRigComponent>();
			// Without a control rig component on the humanoid's entity, nothing is moved.
			if (controlRig == null) return;

			// The stored targets are relative to the hip's parent, so each is passed through that
			// transform before use.
			var rootRefspace = humanoid.hip.entity.transform.parent;

			var leftFootPosition = rootRefspace.TransformPoint(controlRig.leftFootIKTarget);
			var rightFootPosition = rootRefspace.TransformPoint(controlRig.rightFootIKTarget);
			// The hip is placed before solving, so ApplyKinematics receives the new hip position.
			humanoid.hip.entity.transform.position = rootRefspace.TransformPoint(controlRig.hipIKTraget);

			ApplyKinematics(ikBody, leftFootPosition, rightFootPosition, humanoid.hip.entity.transform.position);
		}
		
		private void ApplyKinematics(IKbody filteredActorKinematic, Vector3 leftfootTarget, Vector3 rightfootTarget, Vector3 hipPosition)
		{
			// Unit vector from the hip to the midpoint of the feet; feet at (-0.1,0,0) and
			// (0.1,0,0) with the hip at (0,1,0) give (0,-1,0). A hip exactly on that midpoint
			// gives a zero vector, which Normalize turns into NaN components.
			var hipDirection = Vector3.Normalize((leftfootTarget + rightfootTarget) * .5f - hipPosition);

			// Solve legs
			KinematicStatic.Pose(filteredActorKinematic.LeftLeg, leftfootTarget, hipDirection);
			KinematicStatic.Pose(filteredActorKinematic.RightLeg, rightfootTarget, hipDirection);

			// The left leg is posed a second time toward the same target, through the overload
			// that takes no direction.
			KinematicStatic.Pose(filteredActorKinematic.LeftLeg, leftfootTarget);
		}
	}
}
