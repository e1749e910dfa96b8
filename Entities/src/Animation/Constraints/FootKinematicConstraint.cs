using System;
using EntityTypes.Animation;
using EntityTypes.BlendShapes;
using Entities.Components;
using Entities.Character.Humanoid;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using MessagePack;
using Newtonsoft.Json;
using Serilog;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Animation.Layers.Private;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// Pulls the hips toward the foot targets, then bends the lower legs to reach those targets. It
	/// does nothing while the clip is being post-processed.
	/// </summary>
	public class FootKinematicConstraint : ComponentConstraint<HumanoidComponent>, IPostProcessable
	{
		[IgnoreMember] public bool isPostProcessing = false;

		[IgnoreMember][ExposedProperty("RootPosition", false, false)]
		public Vector3 RootPosition;

		[IgnoreMember][ExposedProperty("RootRotation", false, false)]
		public Quaternion RootRotation;
		[IgnoreMember] public Vector3 hipPosition;

		[IgnoreMember][ExposedProperty("LeftFootPosition", false, false)]
		public Vector3 LeftFootPosition;
		[IgnoreMember] public Vector3 LeftFootOrientation;


		[IgnoreMember][ExposedProperty("RightFootPosition", false, false)]
		public Vector3 RightFootPosition;
		[IgnoreMember] public Vector3 RightFootOrientation;

		[IgnoreMember][ExposedProperty("DEBUG_AxisConstraint", false, false)]
		public bool HipAxisConstraint = false;
		[IgnoreMember][ExposedProperty("DEBUG_PrePullDown", false, false)]
		public float PrePullDown = 0.08f;
		[IgnoreMember][ExposedProperty("DEBUG", false, false)]
		public bool DEBUG;

		[IgnoreMember]
		public override string FriendlyName => "Foot Kinimatic";

		[IgnoreMember]
		public override int componentCount => 1;

		[IgnoreMember]
		public bool DoProcessing => isConstraintActive;


		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
		{
			var humanoid = constrainedComponent.GetReferencedComponent(animatables);
			if (humanoid == null) return;

			// During post-processing this constraint is applied by its post-process layer instead
			// of here.
			if(isPostProcessing) return;

			// Pull hip down
			if(PrePullDown != 0)
				humanoid.hip.entity.transform.localPosition += new Vector3(0, -PrePullDown, 0);

			// Transform RootSpaceTargets
			var rootSpace = humanoid.entity.root.transform;
			// Foot targets were stored relative to RootPosition. Adding the root's movement since
			// then keeps them attached to the root as it moves.
			var leftfoot = LeftFootPosition + (rootSpace.position - RootPosition);
			var rightfoot = RightFootPosition + (rootSpace.position - RootPosition);

			// HipPull pulls the limbs to the target then gets a hippose.
			var hipAxisConstraint = humanoid.neck.entity.transform.position - humanoid.hip.entity.transform.position;
			HipPull(humanoid, leftfoot, rightfoot, hipAxisConstraint);

			// In DEBUG mode only the hip pull is applied and the leg IK is skipped.
			if (DEBUG) return;

			Kinematic(humanoid, HumanBodyBone.RightFoot, HumanBodyBone.RightLowerLeg, rightfoot, RightFootOrientation, enforcement);
			Kinematic(humanoid, HumanBodyBone.LeftFoot, HumanBodyBone.LeftLowerLeg, leftfoot, LeftFootOrientation, enforcement);
		}

		public static void HipPose(HumanoidComponent humanoidComponent, Vector3 hipposition, float level, float blend)
		{
			humanoidComponent.hip.entity.transform.position = hipposition;
		}

		public static void Kinematic(HumanoidComponent humanoidComponent, HumanBodyBone EndBone, HumanBodyBone chainRoot, Vector3 position, Vector3 orientation, float enforcement)
		{
			// This will stretch the leg so there's no familiar IK hacking

			var limb = humanoidComponent.GetBoneEntity(EndBone);
			// Makes sure the world rotations read below are current before the pose is solved.
			limb.transform.UnFreezeInternalUpdate(); // This will prevent issues with recalculating rotations based on global position/orientations
			var leglimp = new Limp(limb.parent.parent.transform, limb.parent.transform, limb.transform, Vector3.UnitY, false);
			// The rotation of the end bone is saved and put back after solving, so the foot keeps
			// its orientation and only the knee and thigh move.
			var legend = leglimp.end.rotation;
			KinematicStatic.QuickPose(leglimp, position);
			limb.transform.rotation = legend;
		}

		#region Hip Pull
		/// <summary>
		/// Treats both legs as one six-point chain, from left foot through both upper legs to right
		/// foot, and solves it with alternating back and forward passes over fixed segment lengths.
		/// Index 2 to 3 is the span across the hips.
		/// </summary>
		internal void HipPull(HumanoidComponent humanoid, Vector3 leftfoottarget, Vector3 rightfoottarget, Vector3 hipAxisConstraint)
		{
			// Limb Hip Target Pull
			/// This targetting approach does not actually solve the kinematics of the limb.
			/// It just pulls the hip towards the feet, using their downward vectors as hip guides
			/// As such tt generates believable results

			var p = new Vector3[]
					{
						//left foot
						humanoid.leftfoot.entity.transform.position, //hip, 0
						humanoid.leftlowerleg.entity.transform.position, //hip, 1
						
						
						//left upper leg
						humanoid.leftupperleg.entity.transform.position, //hip,, 2
						
						//right
						humanoid.rightupperleg.entity.transform.position, //3

						//right foot
						humanoid.rightlowerleg.entity.transform.position,//hip, , 4
						humanoid.rightfoot.entity.transform.position //hip, 5
					};


			// There are five segment lengths, one for each pair of neighbouring points, taken from
			// the pose before solving.
			var d = new float[]
					{
					(p[1] - p[0]).Magnitude(),
					(p[2] - p[1]).Magnitude(),
					(p[3] - p[2]).Magnitude(),
					(p[4] - p[3]).Magnitude(),
					(p[5] - p[4]).Magnitude()
					};

			// Key Lengths
			var hipAxis = (p[2] + p[3]) * .5f;
			// The span across the hips from the starting pose. Both passes blend toward it with
			// weight enforcement, which keeps the pelvis from twisting.
			var debugAxis = p[3] - p[2];
			float enforcement = .66f;

			// A fixed count of six iterations: more gives a closer fit at a higher cost.
			for (var c = 0; c < 6; c++) // Iterate to converge to a good solution
			{
				//We're checking for desired axis alignment for the final result, parallel to the spine

				//"Push" Phase
				{
					// The backward pass fixes the right foot at its target and walks toward the
					// left foot.
					p[5] = rightfoottarget;
					for (int i = (p.Length - 2); i > 0; i--)
					{
						var dir = p[i] - p[i + 1];
						if (i == 2) { dir = Vector3.Lerp(dir, -debugAxis, enforcement); }
						p[i] = (p[i + 1] + (Vector3.Normalize(dir) * d[i]));
					}
				}

				//"Pull" phase
				{
					// The forward pass fixes the left foot at its target, so the left foot ends
					// exactly on target and the right foot only gets close.
					p[0] = leftfoottarget;
					for (int i = 1; i < p.Length - 1; i++)
					{
						Vector3 dir = p[i] - p[i - 1];
						if (i == 3) { dir = Vector3.Lerp(dir, debugAxis, enforcement); }
						p[i] = p[i - 1] + (Vector3.Normalize(dir) * d[i - 1]);
					}
				}

				//Project to Hip Axis
				if (HipAxisConstraint)
				{
					// Only the part of the hip's movement that lies along the neck-hip axis is
					// kept; the sideways part is removed.
					var normalizedHipAxis = (p[2] + p[3]) * .5f - hipAxis;
					var hipAxisProj = normalizedHipAxis.Project(hipAxisConstraint) - normalizedHipAxis;
					p[2] += hipAxisProj;
					p[3] += hipAxisProj;
				}
			}

			//Kinematofrm pose
			var hip_axis = (p[2] + p[3]) * .5f;
			var mid_axis = p[3] - p[2];

			// The hip turns by the rotation between the old and the solved span across the hips.
			var rot = debugAxis.FromToRotation(mid_axis);

			//quaternion relationships of solved bones

			var hip_transform = humanoid.hip.entity.transform;
			var chest_qrot = humanoid.chest.entity.transform;
			// The chest's world rotation is read before the hip moves and is put back afterward,
			// because turning the hip would otherwise carry the chest with it.
			var original_chestRot = chest_qrot.rotation;
			var hip_qrot = rot * hip_transform.rotation;

			hip_transform.position = hip_axis;
			hip_transform.rotation = hip_qrot;
			chest_qrot.rotation = original_chestRot;

			// We don't want to presume that the spine is a great determinant of the IK solution because
			// it can be overwritten by other vector spaces, and doesn;t neccesarily serve as a good soldutions 
			// for "divergence from presets" which pull the entire rig downward
			//Preserve chest rotation
			var spine_entity = humanoid.spine.entity.transform;
			var spine2_entity = humanoid.spine2.entity.transform;
			var spine3_entity = humanoid.spine3.entity.transform;

			// This is the hip rotation turned 180 degrees about Z, which the spine rotations start
			// from.
			var spine_qrot = hip_qrot * NumericsExtension.Euler(0, 0, 180);

			// The spine bones blend from the hip-based rotation toward the saved chest rotation
			// with weights .33, .66 and .95, spreading the twist along the spine.
			spine_entity.rotation = Quaternion.Lerp(spine_qrot, original_chestRot, 0.33f);
			spine2_entity.rotation = Quaternion.Lerp(spine_qrot, original_chestRot, 0.66f);
			spine3_entity.rotation = Quaternion.Lerp(spine_qrot, original_chestRot, 0.95f);

			chest_qrot.rotation = original_chestRot;

		}
		#endregion

		/// <summary>
		/// Turning the constraint off puts the hip and leg bones back in their reference rotations,
		/// which undoes the changes made by the solver.
		/// </summary>
		public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
		{
			base.DeExecute(animatables);

			var humanoid = constrainedComponent.GetReferencedComponent(animatables);
			if (humanoid == null) return;

			var targetedBones = new HumanBodyBone[]
			{
				HumanBodyBone.LowerSpine,
				HumanBodyBone.LeftUpperLeg,
				HumanBodyBone.LeftLowerLeg,
				HumanBodyBone.RightUpperLeg,
				HumanBodyBone.RightLowerLeg,
			};

			var reference = humanoid.referencePose;

			// Without a reference pose the bones are left as they are.
			if (reference == null) return;


			for (var i = 0; i < targetedBones.Length; i++)
			{
				var entity = humanoid.GetBoneEntity(targetedBones[i]);
				if (entity != null)
				{
					entity.transform.localRotation = reference.GetRotation(targetedBones[i], false);
				}
			}

			// Restore hip position
			humanoid.GetBoneEntity(targetedBones[0]).transform.localPosition = reference.HipPosition;
		}


		public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
		{
			return new FootKinematicPostProcessLayer(logger, this, parentClip, targetlayer, BasePostProcessLocomotionLayer<FootKinematicRuntimeData>.NewRuntimeData());
		}

		#region Remap
		internal override void InternalEvaluateProperties(ReadOnlySpan<BaseAnimatableReference> actionObjects, EntityTypes.TimeLong time)
		{
			base.InternalEvaluateProperties(actionObjects, time);
		}
		#endregion
	}
}
