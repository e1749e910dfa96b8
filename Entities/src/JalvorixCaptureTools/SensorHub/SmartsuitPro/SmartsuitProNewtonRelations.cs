/*
 * Drives a humanoid Newton rig from the per-sensor rotations of a Smartsuit Pro, and supports
 * calibration, diagnostics and rig preparation around that. PoseNewtonWithSmartsuitProSensors
 * reads each sensor's world bone rotation and maps it through SensorToBoneTypes to a bone. It
 * merges the paired hip and chest sensors, can derive or constrain some bones, and writes every
 * result relative to the hip's parent rotation. The calibration methods compute per-sensor offsets
 * from the Newton calibration pose, copy them between suits, or rebalance the lower-arm headings,
 * and PoseCorrectionOnNewtonWithSmartsuit then pulls both arms toward hand targets warped by one
 * lazily built deformation box. The remaining methods draw gizmo graphs of sensor data, wire
 * constraints onto a time action, and strip unwanted meshes and colliders from the rig.
 */
using System;
using System.Collections.Generic;
using Vector3 = System.Numerics.Vector3;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Deformation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Physics;
using Serilog;
using Bounds = Entities.Physics.Bounds;
using Color = EntityTypes.Color.Color;
using Entity = Entities.Entity;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
	public static class SmartsuitProNewtonRelations
	{
		public static readonly ILogger _logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext(typeof(SmartsuitProNewtonRelations));

		#region Pose

		/// <summary>
		/// A 180 degree roll about Z. It flips the chest rotation when a hip pose is synthesized,
		/// and flips the hip rotation before the lower spine bones are blended.
		/// </summary>
		private static Quaternion s_zSpin180 = NumericsExtension.Euler(0, 0, 180);
		/// <summary>
		/// Left shoulder position in chest-local space. It is the origin of the arm deformation for
		/// both arms, because the right hand is mirrored into the left side before it is deformed.
		/// </summary>
		private static Vector3 s_leftShoulderPosition = new Vector3(0.19f, -0.14f, 0f);
		/// <summary>
		/// Cast to HumanBodyBone wherever the left-hand bone is addressed: in the offline reset and
		/// in the arm correction.
		/// </summary>
		private const int NEWTON_HUMAN_BONES = 21;

		/// <summary>
		/// Both hip sensors map to Hip and both chest sensors map to Spine, so
		/// PoseNewtonWithSmartsuitProSensors must average each pair. Callers look up this map with
		/// the indexer, so a sensor type missing from it throws KeyNotFoundException.
		/// </summary>
		public static readonly Dictionary<SmartsuitMCUSensorType, HumanBodyBone> SensorToBoneTypes =
			new Dictionary<SmartsuitMCUSensorType, HumanBodyBone>
			{
				{ SmartsuitMCUSensorType.LeftHip, HumanBodyBone.Hip },
				{ SmartsuitMCUSensorType.RightHip, HumanBodyBone.Hip },

				{ SmartsuitMCUSensorType.LeftChest, HumanBodyBone.Spine },
				{ SmartsuitMCUSensorType.RightChest, HumanBodyBone.Spine },

				{ SmartsuitMCUSensorType.Head, HumanBodyBone.Head },

				{ SmartsuitMCUSensorType.LeftUpperLeg, HumanBodyBone.LeftUpperLeg },
				{ SmartsuitMCUSensorType.LeftLowerLeg, HumanBodyBone.LeftLowerLeg },
				{ SmartsuitMCUSensorType.LeftFoot, HumanBodyBone.LeftFoot },

				{ SmartsuitMCUSensorType.LeftShoulder, HumanBodyBone.LeftShoulder },
				{ SmartsuitMCUSensorType.LeftUpperArm, HumanBodyBone.LeftUpperArm },
				{ SmartsuitMCUSensorType.LeftLowerArm, HumanBodyBone.LeftLowerArm },
				{ SmartsuitMCUSensorType.LeftHand, HumanBodyBone.LeftPM5 },

				{ SmartsuitMCUSensorType.RightUpperLeg, HumanBodyBone.RightUpperLeg },
				{ SmartsuitMCUSensorType.RightLowerLeg, HumanBodyBone.RightLowerLeg },
				{ SmartsuitMCUSensorType.RightFoot, HumanBodyBone.RightFoot },

				{ SmartsuitMCUSensorType.RightShoulder, HumanBodyBone.RightShoulder },
				{ SmartsuitMCUSensorType.RightUpperArm, HumanBodyBone.RightUpperArm },
				{ SmartsuitMCUSensorType.RightLowerArm, HumanBodyBone.RightLowerArm },
				{ SmartsuitMCUSensorType.RightHand, HumanBodyBone.RightPM5 }
			};

		public static bool IsFootSensor(SmartsuitMCUSensorType sensortype)
		{
			switch (sensortype)
			{
				case SmartsuitMCUSensorType.LeftFoot:
				case SmartsuitMCUSensorType.RightFoot:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns the unit vector for axis 0, 1 or 2. Any other value gives the zero vector.
		/// </summary>
		private static Vector3 Axis(int axis)
		{
			return new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
		}

		/// <summary>
		/// Applies the shortest swing that turns quaternion's local axis (Z by default) onto the
		/// same local axis of rigid, and keeps quaternion's twist about that axis. For example, if
		/// rigid's Z points up and quaternion's Z points forward, a 90 degree swing is prepended.
		/// </summary>
		private static Quaternion HingeOn(Quaternion quaternion, Quaternion rigid, int axis = 2)
		{
			var localTwistAxis = Axis(axis);
			Vector3 worldTwistAxis = rigid.MultiplyWithVector(localTwistAxis);
			Vector3 twistAxis = quaternion.MultiplyWithVector(localTwistAxis);
			return twistAxis.FromToRotation(worldTwistAxis) * quaternion;
		}

		/// <summary>
		/// Returns at once when either argument is null. Poses are first gathered in sensor world
		/// space in bonePoses, and are only turned into rig rotations in the final loop.
		/// </summary>
		public static void PoseNewtonWithSmartsuitProSensors(SmartsuitProComponent smartsuit, NewtonComponent newton, bool thigh2shinlock = false, bool SpineUseShoulders = false)
		{
			if (smartsuit == null || newton == null)
				return;
			var humanoid = newton.humanoidComponent;

			Dictionary<HumanBodyBone, Quaternion> bonePoses = new Dictionary<HumanBodyBone, Quaternion>();
			// Every rotation written below is prefixed with the rotation of the hip's parent, so
			// the sensor poses end up expressed relative to the rig's root.
			Quaternion worldSpace = humanoid.GetBoneEntity(HumanBodyBone.Hip).parent.transform.rotation;
			// These count how many hip and chest sensors have been seen so far. Each count is used
			// as the weight of a running average.
			int hipRatio = 0;
			int chestRatio = 0;

			bool setoffline_leftHand = false;
			bool setoffline_rightHand = false;

			foreach (MCUSensorComponent component in smartsuit.GetAllMCUComponents())
			{
				// The sensor type comes from the component's byte address. An address that is not
				// in SensorToBoneTypes throws here.
				SmartsuitMCUSensorType boneType = (SmartsuitMCUSensorType) component.byteAddr;
				HumanBodyBone humanType = SensorToBoneTypes[boneType];

				// Offline sensors are still posed from their last rotation. The flags only trigger
				// the hand resets after the pose loop.
				if (component.isOffline)
				{
					if (boneType == SmartsuitMCUSensorType.LeftHand)
						setoffline_leftHand = true;
					if (boneType == SmartsuitMCUSensorType.RightHand)
						setoffline_rightHand = true;
				}


				Quaternion poseRotation = component.GetWorldBoneTransformRotation();
				if (humanType == HumanBodyBone.Hip)
				{
					hipRatio++;
					// Running mean. The first sensor is stored unchanged, and the second is
					// blended in with weight 1/2, which gives the midpoint of the two rotations.
					if (hipRatio > 1)
					{
						poseRotation = Quaternion.Lerp(bonePoses[humanType], poseRotation, 1f / hipRatio);
					}
				}

				if (humanType == HumanBodyBone.Spine)
				{
					// Same running mean as for the hip, applied to the two chest sensors that
					// share the Spine bone.
					chestRatio++;
					if (chestRatio > 1)
					{
						poseRotation = Quaternion.Lerp(bonePoses[humanType], poseRotation, 1f / chestRatio);
					}
				}

				bonePoses[humanType] = poseRotation;
			}

			// With no hip sensor, a hip pose is built from the chest pose, and both upper legs are
			// turned to face the same heading.
			if (hipRatio == 0 && chestRatio > 0) // without Hip, simulate from Chest
			{
				Quaternion bone4_OnGround = bonePoses[HumanBodyBone.Spine]*s_zSpin180;
				// The chest's X axis projected onto the horizontal plane gives a level sideways
				// direction. It is crossed with chestUp below to get the hip's up hint.
				var spinalDirection = bone4_OnGround.MultiplyWithVector(Vector3.UnitX).ProjectOnPlane(Vector3.UnitY);
				var chestUp = bone4_OnGround.MultiplyWithVector(Vector3.UnitZ);
				// Halving the vertical part makes the synthesized hip lean less than the chest
				// does.
				chestUp.Y *= 0.5f;
				bonePoses[HumanBodyBone.Hip] =
					QuaternionExtensions.LookRotation(chestUp, Vector3.Lerp(Vector3.UnitY, Vector3.Cross(chestUp, spinalDirection), 0.5f));

				HumanBodyBone[] legs = new[] { HumanBodyBone.LeftUpperLeg, HumanBodyBone.RightUpperLeg };
				// Zeroing Y makes the legs face a purely horizontal direction. Each leg's current
				// transform rotation is then applied on top of that direction.
				chestUp.Y = 0;
				for (int i = 0; i < legs.Length; i++)
				{
					Entity legEntity = humanoid.GetBoneEntity(legs[i]);
					if (legEntity != null)
					{
						bonePoses[legs[i]] = QuaternionExtensions.LookRotation(chestUp, Vector3.UnitY) * legEntity.transform.rotation;
					}
				}
			}

			// Rebuilds the spine from the chest up axis and the line between the two shoulders.
			// This needs Spine, LeftShoulder and RightShoulder all present in bonePoses.
			if (SpineUseShoulders)
			{
				var leftShoulder = bonePoses[HumanBodyBone.LeftShoulder].MultiplyWithVector(new Vector3(0, 1, 0));
				var rightShoulder = bonePoses[HumanBodyBone.RightShoulder].MultiplyWithVector(new Vector3(0, 1, 0));
				var chestDirection = bonePoses[HumanBodyBone.Spine].MultiplyWithVector(new Vector3(0, 1, 0));
				// The cross product of the chest up axis with the left-minus-right shoulder vector
				// gives the forward direction, perpendicular to both.
				var forward = Vector3.Normalize(Vector3.Cross(chestDirection, leftShoulder - rightShoulder));
				var chestRotation = QuaternionExtensions.LookRotation(forward, chestDirection);
				bonePoses[HumanBodyBone.Spine] = chestRotation;

				// Each shoulder becomes the new chest rotation, swung so that its outward X axis
				// (-X on the left, +X on the right) meets the measured shoulder Y axis. A ±90
				// degree roll about Z is then added.
				bonePoses[HumanBodyBone.LeftShoulder] = chestRotation.MultiplyWithVector(-Vector3.UnitX).FromToRotation(leftShoulder) *
				                                        chestRotation * NumericsExtension.Euler(0, 0, 90);
				bonePoses[HumanBodyBone.RightShoulder] = chestRotation.MultiplyWithVector(+Vector3.UnitX).FromToRotation(rightShoulder) *
				                                         chestRotation * NumericsExtension.Euler(0, 0, -90);
			}

			// Keeps each thigh's Z axis on its shin's Z axis. This needs both upper and lower leg
			// poses for both legs.
			if (thigh2shinlock)
			{
				bonePoses[HumanBodyBone.LeftUpperLeg] = HingeOn(bonePoses[HumanBodyBone.LeftUpperLeg], bonePoses[HumanBodyBone.LeftLowerLeg]);
				bonePoses[HumanBodyBone.RightUpperLeg] = HingeOn(bonePoses[HumanBodyBone.RightUpperLeg], bonePoses[HumanBodyBone.RightLowerLeg]);
			}

			// apply all poses
			foreach (KeyValuePair<HumanBodyBone, Quaternion> set in bonePoses)
			{
				// Bones that the rig does not have are skipped.
				Entity bone = humanoid.GetBoneEntity(set.Key);
				if (bone != null)
				{
					// The spine's rotation is spread over three bones. LowerSpine gets one third
					// and UpperSpine two thirds of the way from the flipped hip to the spine
					// rotation, and Chest gets the full spine rotation.
					if (set.Key == HumanBodyBone.Spine)
					{
						// special case for spinebone : adjust three extra bones
						Quaternion neckoffset = bonePoses[HumanBodyBone.Hip] * s_zSpin180;
						Quaternion spinerot = bonePoses[HumanBodyBone.Spine];
						Entity spineBone = humanoid.GetBoneEntity(HumanBodyBone.LowerSpine);

						Entity chestSpine = humanoid.GetBoneEntity(HumanBodyBone.UpperSpine);
						Entity chestSpine2 = humanoid.GetBoneEntity(HumanBodyBone.Chest);

						// The spread is applied only when all three spine bones exist. The Spine
						// bone itself is still set below in either case.
						if (spineBone != null && chestSpine != null && chestSpine2 != null)
						{
							spineBone.transform.rotation = worldSpace * Quaternion.Lerp(neckoffset, spinerot, 0.333f);
							chestSpine.transform.rotation = worldSpace * Quaternion.Lerp(neckoffset, spinerot, 0.666f);
							chestSpine2.transform.rotation = worldSpace * set.Value;
						}
					}

					// UpperChest is set halfway between the spine and head rotations. This needs a
					// Spine entry in bonePoses.
					if (set.Key == HumanBodyBone.Head)
					{
						Entity neckBone = humanoid.GetBoneEntity(HumanBodyBone.UpperChest);

						if (neckBone != null)
						{
							neckBone.transform.rotation = worldSpace * Quaternion.Lerp(bonePoses[HumanBodyBone.Spine], bonePoses[HumanBodyBone.Head], 0.5f);
						}
					}
					bone.transform.rotation = worldSpace * set.Value;
				}
			}

			
			// Both PM3 bones are reset to identity local rotation on every call. This runs after
			// all sensor poses have been applied.
			humanoid.GetBoneEntity(HumanBodyBone.LeftPM3).transform.localRotation = Quaternion.Identity;
			humanoid.GetBoneEntity(HumanBodyBone.RightPM3).transform.localRotation = Quaternion.Identity;

			// humanoid offline overrides by rest_tpose
			if (setoffline_leftHand)
				humanoid.GetBoneEntity((HumanBodyBone)NEWTON_HUMAN_BONES).transform.localRotation = Quaternion.Identity;

			// An offline hand sensor resets its hand bone to identity local rotation, so the hand
			// drops back to its rest pose instead of following the sensor's last value.
			if (setoffline_rightHand)
				humanoid.GetBoneEntity(HumanBodyBone.RightPM5).transform.localRotation = Quaternion.Identity;
		}

		#endregion

		/// <summary>
		/// One deformation box shared by both arms and by the debug drawing. It is filled on its
		/// first use.
		/// </summary>
		private static FreeFormDeformationBox s_sharedSmartsuitProArmDeformation;
		private static Vector3 SharedDeformArmSpace(Vector3 localSpaceLeftHand)
		{
			// A 1.2-unit box with a 3x3x3 control grid. Four grid points get fixed offsets; the
			// rest stay undeformed.
			if (!s_sharedSmartsuitProArmDeformation.IsInitialized)
			{
				s_sharedSmartsuitProArmDeformation = new FreeFormDeformationBox(Vector3.One * 1.2f, 3, 3, 3);
				s_sharedSmartsuitProArmDeformation.AddValue(14, new Vector3(0.08f, -0.25f, 0));
				s_sharedSmartsuitProArmDeformation.AddValue(23, new Vector3(0.00f, -0.25f, 0.00f));
				s_sharedSmartsuitProArmDeformation.AddValue(22, new Vector3(0.00f, -0.125f, 0.08f));
				s_sharedSmartsuitProArmDeformation.AddValue(10, new Vector3(-0.33f, 0, -0.33f));
			}
		
			return s_sharedSmartsuitProArmDeformation.DeformExtended(localSpaceLeftHand);
		}
		
		/// live calibrate Newton to match SmartsuitPro position
		public static void PoseCorrectionOnNewtonWithSmartsuit(SmartsuitProComponent smartsuit, NewtonComponent newton, bool debug)
		{
			// Converts both hand positions into chest space and mirrors the right hand onto the
			// left side. It then deforms both relative to the left shoulder, mirrors the right
			// hand back, and converts the results to world targets for PreAimChain.
			var humanoid = newton.humanoidComponent;
			ITransform leftHandTransform = humanoid.GetBoneEntity((HumanBodyBone)NEWTON_HUMAN_BONES).transform;
			ITransform rightHandTransform = humanoid.GetBoneEntity(HumanBodyBone.RightPM5).transform;

			ITransform chest = humanoid.GetBoneEntity(HumanBodyBone.Spine).transform;
			Vector3 newtonChestPosition = chest.GetWorldPosition();
			Quaternion newtonChestRotation = chest.GetWorldRotation();
			Quaternion newtonChestRotationInverse = Quaternion.Inverse(newtonChestRotation);
			
			Vector3 leftHandBasePoseWorldPosition = leftHandTransform.GetWorldPosition();
			Vector3 rightHandBasePoseWorldPosition = rightHandTransform.GetWorldPosition();
			Vector3 leftHandLocalSpace = newtonChestRotationInverse.MultiplyWithVector(leftHandBasePoseWorldPosition - newtonChestPosition);
			Vector3 rightHandLocalSpace = newtonChestRotationInverse.MultiplyWithVector(rightHandBasePoseWorldPosition - newtonChestPosition);
			// Mirroring across X lets the one left-arm deformation box serve the right arm as
			// well.
			rightHandLocalSpace.X = -rightHandLocalSpace.X; // mirrored

			// Subtracting the shoulder position centers the deformation on the shoulder; it is
			// added back afterwards.
			leftHandLocalSpace = SharedDeformArmSpace(leftHandLocalSpace - s_leftShoulderPosition) + s_leftShoulderPosition;
			rightHandLocalSpace = SharedDeformArmSpace(rightHandLocalSpace - s_leftShoulderPosition) + s_leftShoulderPosition;
			
			rightHandLocalSpace.X = -rightHandLocalSpace.X; // mirrored

			Vector3 leftHandWorldSpace = newtonChestPosition + newtonChestRotation.MultiplyWithVector(leftHandLocalSpace);
			Vector3 rightHandWorldSpace = newtonChestPosition + newtonChestRotation.MultiplyWithVector(rightHandLocalSpace);
			
			PreAimChain((TransformComponent)leftHandTransform, leftHandWorldSpace);
			PreAimChain((TransformComponent)rightHandTransform, rightHandWorldSpace);

			// The draw action captures the positions computed above and draws them when the Newton
			// runs its draw actions.
			if (debug)
			{
				var chestMatrix = NumericsExtension.ComposeMatrix(newtonChestPosition + newtonChestRotation.MultiplyWithVector(s_leftShoulderPosition), newtonChestRotation);
				newton.AddDrawAction(() =>
				{
					s_sharedSmartsuitProArmDeformation.Draw(chestMatrix, Color.yellow);
					
					EntitiesGizmo.DrawLine("L", leftHandBasePoseWorldPosition, leftHandWorldSpace, Color.cyan);
					EntitiesGizmo.DrawLine("R", rightHandBasePoseWorldPosition, rightHandWorldSpace, Color.green);

				});
			}
		}
		
		/// <summary>
		/// Rotate the ancestor parentDepth levels up so that the given transform aims for the target.
		/// </summary>
		/// <param name="transform">end of the chain, keeps its world rotation</param>
		/// <param name="target">world position to aim for</param>
		/// <param name="parentDepth">number of parents to walk up to the rotated joint</param>
		public static void PreAimChain(TransformComponent transform, Vector3 target, int parentDepth = 2)
		{
			// Walks up parentDepth parents. With the default of 2 that is the grandparent of the
			// end transform.
			var TRS = transform;
			var rot = transform.rotation;
			for (int i = 0; i < parentDepth; i++)
			{
				TRS = TRS.parent;
			}

			var base_position = TRS.position;
			var hand_position = transform.position;
			
			// Shortest rotation that turns the base-to-end direction onto the base-to-target
			// direction. For example, an end 0.5 along X from the base and a target 0.5 along Z
			// give a 90 degree turn about Y. It is pre-multiplied onto the base rotation.
			var new_rot = (hand_position - base_position).FromToRotation(target - base_position);
			TRS.rotation = new_rot * TRS.rotation;

			// The end transform's rotation, saved before the base was turned, is written back so
			// that its rotation is unchanged by the aim.
			transform.rotation = rot;
		}


		#region Calibration

		/// <summary>
		/// Distance from the hand to a point offset sideways from the hip, along the hip's X axis,
		/// by half the actor's shoulder height. For example, a shoulder height of 1.4 gives an
		/// offset of 0.7, positive for the right hand and negative for the left.
		/// </summary>
		public static float HandDistanceToCalibrationPose(NewtonComponent newton, bool rightHand)
		{
			var humanoid = newton.humanoidComponent;
			TransformComponent hip = humanoid.hip.entity.transform;
			TransformComponent hand = rightHand ? humanoid.righthand.entity.transform : humanoid.lefthand.entity.transform;
			float shoulderOffset = Math.Abs(newton.actorProfileComponent.shoulderHeight / 2f);
			Vector3 shoulder = new Vector3(rightHand ? shoulderOffset : -shoulderOffset, 0, 0);
			Vector3 hipShoulder = hip.position + hip.rotation.MultiplyWithVector(shoulder);
			return Vector3.Distance(hipShoulder, hand.position);
		}

		public static void CalibrateSmartsuitProToNewton(
			SmartsuitProComponent smartsuitProComponent,
			NewtonComponent newtonComponent
		)
		{
			// Visits every entry of SensorToBoneTypes, so every mapped sensor type gets an offset.
			// Sensors the suit lacks are skipped inside CalibrateSensorOffsetForBone.
			if (newtonComponent != null && smartsuitProComponent != null)
			{
				foreach (var boneTypeValuePair in SensorToBoneTypes)
				{
					var sensorType = boneTypeValuePair.Key;
					var boneType = boneTypeValuePair.Value;
					CalibrateSensorOffsetForBone(newtonComponent, smartsuitProComponent, boneType, sensorType);
				}
			}
			else
			{
				_logger.Information($"Newton({newtonComponent}) or SmartsuitPro ({smartsuitProComponent}) was not found for calibration");
			}
		}

		/// <summary>
		/// Copies calibration offsets and forward directions from one suit to another.
		/// </summary>
		/// <param name="from">source suit</param>
		/// <param name="to">target suit</param>
		public static void SyncSmartsuitProComponentCalibrations(SmartsuitProComponent from, SmartsuitProComponent to)
		{
			// Sensors in from that have no matching sensor type in to are skipped.
			foreach (var smartsuitProComponent in from.GetAllMCUComponents())
			{
				var component = to.GetMCUComponentForSensorType(smartsuitProComponent.smartsuitSensorType);
				if (component != null)
				{
					component.calibrationOffset = smartsuitProComponent.calibrationOffset;
					component.SetRawForwardDirection(smartsuitProComponent.GetRawForwardDirection());
				}
			}

			to.imuForwardPolynomial = from.imuForwardPolynomial;
		}

		private static void CalibrateSensorOffsetForBone(
			NewtonComponent newton,
			SmartsuitProComponent smartsuitProComponent,
			HumanBodyBone boneType,
			SmartsuitMCUSensorType sensorType
		)
		{
			// The target is the bone's rotation in the Newton calibration pose.
			Quaternion rotation = newton.GetCalibrationPoseTransform(boneType).rotation;
			var mcuComponent = smartsuitProComponent.GetMCUComponentForSensorType(sensorType);
			if (mcuComponent != null)
			{
				// The offset is the inverse sensor rotation, times the raw forward rotation, times
				// the calibration pose rotation, stored as Euler angles.
				var toEuler = (mcuComponent.entityRotation.Invert() * mcuComponent.GetRawForwardDirection().Euler() * rotation).ToEuler();
				mcuComponent.calibrationOffset = toEuler;
			}
		}

		/// <summary>
		/// Each constraint type reuses the first instance already on the action or adds a new one,
		/// so repeated calls don't create duplicates. The suit and locomotion constraints reference
		/// the live Newton; the treadmill and toe bend constraints reference the paired Newton.
		/// </summary>
		internal static void InitializePairingSmartsuitProConstraint(TimeAction action, string pairedNewtonKey, string liveNewtonKey, string smartsuitKey)
		{
			string comp_n = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
			string comp_sp = AnimatableComponent.GetPathForComponentOfType(typeof(SmartsuitProComponent));

			SmartsuitProConstraint smaConstraint = action.GetFirstConstraintByType(typeof(SmartsuitProConstraint))
				as SmartsuitProConstraint;

			if (smaConstraint == null)
			{
				smaConstraint = new SmartsuitProConstraint() { ApplyInLayerImmediately = true };
				action.AddConstraint(smaConstraint);
			}

			smaConstraint.SetComponentReference(comp_n, liveNewtonKey);
			// Index 1 binds the suit as the constraint's second component reference.
			smaConstraint.SetComponentReference(1, comp_sp, smartsuitKey);

			LocomotionConstraint loConstraint =
				action.GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;

			if (loConstraint == null)
			{
				loConstraint = new LocomotionConstraint() { ApplyInLayerImmediately = true };
				action.AddConstraint(loConstraint);
			}
			loConstraint.SetComponentReference(comp_n, liveNewtonKey);

			TreadmillConstraint trConstraint =
				action.GetFirstConstraintByType(typeof(TreadmillConstraint)) as TreadmillConstraint;

			if (trConstraint == null)
			{
				// A newly created treadmill constraint starts inactive.
				trConstraint = new TreadmillConstraint() { isConstraintActive = false };
				action.AddConstraint(trConstraint);
			}
			trConstraint.SetComponentReference(comp_n, pairedNewtonKey);

			ToeBendConstraint toConstraint =
				action.GetFirstConstraintByType(typeof(ToeBendConstraint)) as ToeBendConstraint;

			if (toConstraint == null)
			{
				toConstraint = new ToeBendConstraint();
				action.AddConstraint(toConstraint);
			}

			toConstraint.SetComponentReference(comp_n, pairedNewtonKey);
		}

		// handles symmetrical differently
		private static Vector3 averageVectorOfSensors(
			SmartsuitProComponent smartsuit,
			SmartsuitMCUSensorType leftside,
			SmartsuitMCUSensorType rightside,
			Vector3 vector,
			bool flipRightside = false
		)
		{
			// Rotates vector by each sensor's world rotation, optionally negates the right side,
			// and returns the normalized sum. If the two rotated vectors cancel, the result is
			// NaN.
			smartsuit.TryGetMCUComponentForSensorType(leftside, out var lsComponent);
			smartsuit.TryGetMCUComponentForSensorType(rightside, out var rsComponent);

			Quaternion lsquat = lsComponent.entityWorldRotation;
			Quaternion rsquat = rsComponent.entityWorldRotation;

			Vector3 ls = lsquat.MultiplyWithVector(vector);
			Vector3 rs = rsquat.MultiplyWithVector(vector);

			if (flipRightside)
				rs = -rs;

			return Vector3.Normalize(ls + rs);
		}

		/// <summary>
		/// Returns the horizontal angle between the averaged shoulder direction and the averaged
		/// foot direction. Zeroing Y before the angle step ignores tilt and compares headings only.
		/// </summary>
		public static float CalibrationScore(SmartsuitProComponent smartsuit)
		{
			Vector3 shoulderAvn = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftShoulder, SmartsuitMCUSensorType.RightShoulder, Vector3.UnitZ);
			Vector3 chestAvn = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftChest, SmartsuitMCUSensorType.RightChest, Vector3.UnitZ);
			Vector3 hipAvn = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftHip, SmartsuitMCUSensorType.RightHip, Vector3.UnitZ);
			Vector3 thighAvn = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftUpperLeg, SmartsuitMCUSensorType.RightUpperLeg, Vector3.UnitX, true);
			Vector3 footAvn = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftFoot, SmartsuitMCUSensorType.RightFoot, -Vector3.UnitY);

			shoulderAvn.Y = 0;
			chestAvn.Y = 0;
			hipAvn.Y = 0;
			thighAvn.Y = 0;
			footAvn.Y = 0;

			float sdiff = shoulderAvn.Angle(chestAvn);
			float cdiff = shoulderAvn.Angle(hipAvn);
			float hdiff = shoulderAvn.Angle(thighAvn);
			float fdiff = shoulderAvn.Angle(footAvn);

			return fdiff;
		}

		#endregion

		#region PostCalibration

		/// <summary>
		/// Needs both lower-arm sensors. It stops when the left arm's local Y axis has a vertical
		/// component above 0.707, that is, when it is tilted more than 45 degrees.
		/// </summary>
		public static void UndoInterferenceInArmsSensors(SmartsuitProComponent smartsuit, NewtonComponent newton)
		{
			if (smartsuit.TryGetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftLowerArm, out var lComp) &&
			    smartsuit.TryGetMCUComponentForSensorType(SmartsuitMCUSensorType.RightLowerArm, out var rComp))
			{
				var Y = Mathf.Abs(lComp.entityRotation.MultiplyWithVector(Vector3.UnitY).Y);
				if (Y > 0.707f)
				{
					_logger.Information($"{lComp.entity.name} is not horizontal, did not do undo. {Y}");
					return;
				}

				Vector3 lcalib = lComp.calibrationOffset;
				Vector3 rcalib = rComp.calibrationOffset;
				Vector3 lforward = lComp.forwardDirection;
				Vector3 rforward = rComp.forwardDirection;
				_logger.Information($"Calibrations: {lcalib} {rcalib}");

				// Both arms get the mean X offset, and both forward Y values shift by the left
				// arm's distance from that mean. For example, X offsets of 10 and 30 give a
				// heading of 20 and a shift of -10.
				var heading = (lcalib.X + rcalib.X) * 0.5f;
				var headingOffset = lcalib.X - heading;
				lcalib.X = heading;
				rcalib.X = heading;

				lforward.Y += headingOffset;
				rforward.Y += headingOffset;
				_logger.Information($"Calibrations: {lcalib.X}~{headingOffset} {rcalib.X}~null");

				lComp.calibrationOffset = lcalib;
				rComp.calibrationOffset = rcalib;
				lComp.SetRawForwardDirection(lforward);
				rComp.SetRawForwardDirection(rforward);
			}
		}

		#endregion

		#region Calibration Visual

		/// <summary>
		/// Unless sorted is set, this sorts the caller's list in place by descending Y. It fits a
		/// degree-3 polynomial, draws the raw points as a grey polyline, and then draws the fit in
		/// color.
		/// </summary>
		public static void DrawGraphVertical(
			List<Vector2> points,
			Vector3 position,
			Color color,
			float minrange = 0,
			float maxrange = 2,
			int segments = 20,
			bool sorted = false
		)
		{
			if (!sorted)
				points.Sort((x, y) => y.Y.CompareTo(x.Y));
			double[] polynomial = LineMath.PolynomialFit(points.ToArray(), 3);

			for (int i = 1; i < points.Count; i++)
			{
				Vector3 start = position + new Vector3(points[i - 1].X, points[i - 1].Y, 0);
				Vector3 end = position + new Vector3(points[i].X, points[i].Y, 0);
				EntitiesGizmo.DrawLine("", start, end, Color.grey);
			}

			DrawPolynomialVertical(polynomial, position, color, 1, minrange, maxrange, segments);
		}

		public static void DrawPolynomialVertical(double[] polynomial, Vector3 position, Color color, float scale = 1, float minrange = 0, float maxrange = 2, int segments = 20)
		{
			// Plots X as a function of height. With the defaults the step is 0.1, and the loop
			// draws 19 segments covering heights 0 to 1.9.
			float step = (maxrange - minrange) / segments;
			for (int i = 1; i < segments; i++)
			{
				float now = i * step;
				float before = (i - 1) * step;
				Vector3 start = position + new Vector3((float) polynomial.PolynomialEvaluate(before) * scale, before, 0);
				Vector3 end = position + new Vector3((float) polynomial.PolynomialEvaluate(now) * scale, now, 0);
				EntitiesGizmo.DrawLine("", start, end, color);
			}
		}

		/// <summary>
		/// For each online sensor, it pairs the height of the sensor's mapped rig transform with
		/// the magnetometer X, the magnetometer Y, and the angle to up divided by 360. The three
		/// sets are drawn beside a 2-unit vertical grey reference ray at x = 1.
		/// </summary>
		public static void DistortionEstimation(SmartsuitProComponent smartsuit, NewtonComponent newton)
		{
			List<Vector2> magX = new List<Vector2>();
			List<Vector2> magY = new List<Vector2>();
			List<Vector2> spin = new List<Vector2>();

			foreach (MCUSensorComponent component in smartsuit.GetAllMCUComponents())
			{
				if (component.isOffline)
					continue;

				var calibrationOffset = newton.imuTransformMap[component.smartsuitSensorType].component;
				Vector3 position = calibrationOffset.GetWorldPosition();
				Vector3 magneto = component.entityMagnetometer;
				float s = magneto.Angle(Vector3.UnitY);
				magX.Add(new Vector2(magneto.X, position.Y));
				magY.Add(new Vector2(magneto.Y, position.Y));
				spin.Add(new Vector2(s / 360f, position.Y));
			}

			var drawpos = new Vector3(1f, 0, 0);
			EntitiesGizmo.DrawRay("", drawpos, Vector3.UnitY * 2, Color.grey);
			DrawGraphVertical(magX, drawpos, Color.red, 0, 2, 20, false);
			DrawGraphVertical(magY, drawpos, Color.green, 0, 2, 20, false);
			DrawGraphVertical(spin, drawpos, Color.cyan, 0, 2, 20, false);
		}

		/// <summary>
		/// Returns the spread between the largest and smallest magnetometer-to-up angle across
		/// online sensors. With no online sensor, it returns 0 - 180 = -180.
		/// </summary>
		public static float EnvironmentScore(SmartsuitProComponent smartsuit)
		{
			float minAng = 180;
			float maxAng = 0;
			foreach (var component in smartsuit.GetAllMCUComponents())
			{
				if(component.isOffline)
					continue;
				
				Vector3 unity = component.entityAcceleration;
				Vector3 magnet = component.entityMagnetometer;
				float len = magnet.Length();
				float ang = Vector3.UnitY.Angle(magnet);
				if (ang == 0)
				{
					_logger.Information("ehat");
				}

				if (ang < minAng)
					minAng = ang;
				if (ang > maxAng)
					maxAng = ang;
			}

			return maxAng - minAng;
		}

		#endregion

		#region Corrective Poses

		/// <summary>
		/// The hip rotation projected about Y keeps only its heading. For each upper arm, a
		/// PoseCorrectionConstraint is ensured on the layer, and a key is added when the Newton
		/// defines the requested pose.
		/// </summary>
		public static void CalibrateCorrectivePose(NewtonComponent newton, BaseLayer layer, NewtonComponent.CalibrationPose pose, List<object> bundledCommands)
		{
			var humanoid = newton.humanoidComponent;
			Quaternion azimuth = humanoid.GetBoneEntity(HumanBodyBone.Hip).transform.rotation.Project(Vector3.UnitY);

			HumanBodyBone[] joints = new[] { HumanBodyBone.LeftUpperArm, HumanBodyBone.RightUpperArm };

			if (joints == null)
				return;

			for (int i = 0; i < joints.Length; i++)
			{
				Entity joint = humanoid.GetBoneEntity(joints[i]);
				var transform = joint.transform;
				PoseCorrectionConstraint poseCorrectionConstraint = layer.AddConstraintIfNotExist<PoseCorrectionConstraint>(joint, bundledCommands);

				if (newton.TryGetPose(pose, joints[i], out Quaternion restPose))
				{
					// Get current and parent orientations in non-azimuth-aligned space
					var childReferenceFrame = azimuth * transform.rotation;
					var parentReferenceFrame = azimuth * transform.parent.rotation;
					var poseTarget = azimuth * restPose;

					PoseCorrectionConstraint.GenerateLocalPoses(parentReferenceFrame, childReferenceFrame, poseTarget,
						out Quaternion adjustedParentOri, out Quaternion adjustedChildOri);
					var key = PoseCorrectionConstraint.PoseKey(adjustedParentOri, adjustedChildOri);
					poseCorrectionConstraint.offsetCurve.AddKey(key);
				}
				else
				{
					// The constraint added above stays on the layer even when the pose is
					// undefined.
					_logger.Warning(pose + " for " + joints[i] + " is undefined in Newton.");
				}
			}
		}

		/// <summary>
		/// Empties every PoseCorrectionConstraint on the layer but leaves the constraints in place.
		/// </summary>
		public static void ClearCorrectivePoses(NewtonComponent newton, BaseLayer layer, List<object> bundlecommands)
		{
			PoseCorrectionConstraint[] poseConstraints = layer.GetConstraints<PoseCorrectionConstraint>();
			foreach (PoseCorrectionConstraint constraint in poseConstraints)
			{
				constraint.ClearPoses();
			}
		}

		#endregion

		#region Force Sensors as Gizmo

		/// <summary>
		/// The LeftChest sensor's forward Y serves as the reference heading, and stays 0 when that
		/// sensor is missing or offline. Every sensor is drawn as a box at its mapped rig
		/// transform: grey and rig-oriented when offline, yellow and sensor-oriented when online.
		/// </summary>
		public static void DrawSensorsGizmos(SmartsuitProComponent smartsuit, NewtonComponent newton, bool includeRaw = false, bool includeMag = true, bool includeGyro = true,
			bool includeAccel = true, bool includeSpace = true)
		{
			if (smartsuit == null)
				return;
			if (newton == null)
				return;

			int i = 0;
			float forward = 0;
			MCUSensorComponent neck = smartsuit.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftChest);
			if (neck != null && !neck.isOffline)
			{
				forward = neck.forwardDirection.Y;
			}

			// Hip parent rotation, applied to every drawn rotation and raw vector so that they
			// line up with the posed rig.
			Quaternion RotateToYMinus = newton.humanoidComponent.hip.entity.parent.transform.rotation;
			Vector3 MagMean = smartsuit.WorldMagnetometerMean;
			if (includeMag)
			{
				EntitiesGizmo.DrawRay("magnetometer mean", newton.GetCenterOfMass(), MagMean * 0.4f, Color.orange);
			}

			foreach (var component in smartsuit.GetAllMCUComponents())
			{
				var bonesensor = (SmartsuitMCUSensorType) component.byteAddr;
				var mcutype = SensorToBoneTypes[bonesensor];
				Vector3 startpos = new Vector3((++i) * 0.25f, 2, 0);
				Quaternion targetrot = component.entityWorldRotation;

				// Throws if the Newton has no mapped transform for this sensor type.
				var mappedTransform = newton.imuTransformMap[bonesensor].component;
				startpos = mappedTransform.GetWorldPosition();
				if (component.isOffline)
					targetrot = mappedTransform.GetWorldRotation();

				Matrix4x4 render = NumericsExtension.ComposeMatrix(
					startpos,
					RotateToYMinus * targetrot
				);
				Color col = component.isOffline ? new Vector4(0.5f, 0.5f, 0.5f, 1) : new Vector4(1, 1, 0, 1);

				EntityGizmoShapes.DrawWireBox("imu" + bonesensor,
					render,
					Vector3.Zero,
					new Vector3(0.04f, 0.05f, 0.01f),
					col
				);

				// Raw vectors are drawn only for online sensors, starting at the box position.
				if (includeRaw && !component.isOffline)
				{
					var shiftStartpos = startpos;
					var worldGyro = RotateToYMinus.MultiplyWithVector(component.entityWorldGyro);
					var worldAccel = RotateToYMinus.MultiplyWithVector(component.entityWorldAcceleration);
					var worldMag = RotateToYMinus.MultiplyWithVector(component.entityWorldMagnetometer);
					var componentforward = component.forwardDirection.Y;

					if (includeMag)
					{
						var distMag = Vector3.Distance(MagMean, worldMag);
						// Color ramps from green to red as this sensor's magnetometer moves away
						// from the suit mean. For example, a distance of 0.05 or less is pure
						// green, 0.25 or more is pure red, and 0.15 is halfway in HSL.
						var colMag = Mathf.InverseLerp(0.05f, 0.25f, distMag);
						EntitiesGizmo.DrawRay("mag,", shiftStartpos, worldMag * 0.4f,
							Color.LerpHSL(Color.green, Color.red, colMag));
					}

					if (includeGyro)
					{
						EntitiesGizmo.DrawRay("gyro,", shiftStartpos, worldGyro * 0.1f, Color.cyan);
					}

					if (includeAccel)
					{
						EntitiesGizmo.DrawRay("accel,", shiftStartpos, worldAccel * 0.1f, Color.magenta);
					}

					if (includeSpace)
					{
						// The arc spans the difference between this sensor's heading and the
						// reference heading.
						EntityGizmoShapes.Arc("space", shiftStartpos, -Vector3.UnitY, RotateToYMinus.MultiplyWithVector(Vector3.UnitZ),
							0.1f,
							0, componentforward - forward, Color.orange, 12, true);
					}

					var overflow = component.gyrometerOverflow;
					if (overflow)
					{
						EntitiesGizmo.DrawRay("overflow", shiftStartpos, Vector3.UnitX, new Vector4(1, 0, 0, 1));
					}

					worldGyro = worldGyro * 0.005f;
					var rotation = new Quaternion(worldGyro, worldGyro.Magnitude());
				}
			}
		}

		#endregion

		/// <summary>
		/// Removes the component and then its whole entity from the world.
		/// </summary>
		private static void Remove(EntityComponent component)
		{
			var entity = component.entity;
			entity.RemoveComponent(component);
			entity.world.Remove(entity);
		}

		public enum NewtonMode
		{
			UNDEFINED,
			FULLPERFORMANCE,
			LEFTHAND,
			RIGHTHAND
		}

		/// <summary>
		/// FULLPERFORMANCE keeps the headless mesh as the main mesh reference, shows the
		/// head-faceless mesh, hides the head mesh, and removes every other mesh. The first
		/// matching case wins.
		/// </summary>
		public static void PrepareNewtonMeshes(NewtonComponent newton, NewtonMode mode = NewtonMode.FULLPERFORMANCE)
		{
			var meshes = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
			for (int i = 0; i < meshes.Length; i++)
			{
				var component = meshes[i];
				if (mode == NewtonMode.FULLPERFORMANCE)
				{
					switch (component)
					{
						case NewtonHeadlessMeshComponent headnface:
							newton.meshComponentReference.component = headnface;
							headnface.Visible = true;
							break;
						case NewtonHeadFacelessMeshComponent headnface:
							headnface.Visible = true;
							break;
						case NewtonHeadMeshComponent head:
							head.Visible = false;
							break;
						default:
							Remove(component);
							break;
					}
				}
				else
				{
					// Hand modes keep only the matching hand mesh as the main reference and remove
					// every other mesh, including the other hand.
					if (mode == NewtonMode.LEFTHAND && component is NewtonLeftHandMeshComponent leftHand)
					{
						newton.meshComponentReference.component = leftHand;
						leftHand.Visible = true;
					}
					else if (mode == NewtonMode.RIGHTHAND && component is NewtonRightHandMeshComponent rightHand)
					{
						newton.meshComponentReference.component = rightHand;
						rightHand.Visible = true;
					}
					else
					{
						Remove(component);
					}
				}
			}

			// Outside full performance, the face mesh reference is cleared.
			if (mode != NewtonMode.FULLPERFORMANCE)
			{
				newton.faceMeshComponentReference.component = null;
			}
		}
		
		/// <summary>
		/// Keeps meshes whose exact runtime type is listed (subclasses don't match) and makes them
		/// visible. It removes the rest and leaves the mesh references untouched.
		/// </summary>
		public static void PrepareNewtonMeshes(NewtonComponent newton, System.Type[] TypesToKeep)
		{
			var meshes = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
			for (int i = 0; i < meshes.Length; i++)
			{
				var component = meshes[i];
				bool shouldKeep = false;
				for (int type = 0; type < TypesToKeep.Length; type++)
				{
					if (component.GetType() == TypesToKeep[type])
					{ 
						component.Visible = true;
						shouldKeep = true;
					}
				}

				if (!shouldKeep)
					Remove(component);
			}
		}

		/// remove colliders which are uncovered by the body of Newton
		public static void RemoveUncoveredColliders(NewtonComponent newton)
		{
			// Collider removal 
			var skins = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
			// One array of per-bone bounds per skin, indexed the same way as that skin's bones.
			Bounds[][] bounds = new Bounds[skins.Length][];
			for (int j = 0; j < skins.Length; j++)
			{
				bounds[j] = CreationTools.GetBoundsFromSkin(skins[j]);
			}

			
			// A collider survives if its transform is a bone of any skin with bounds of non-zero
			// size. Otherwise its component is removed and the reference is nulled, but the
			// dictionary entry stays.
			foreach (var (key, value) in newton.boneMeshColliders)
			{
				var ent = value.component.entity.transform;
				bool shouldRemove = true;

				for (int j = 0; j < skins.Length; j++)
				{
					int ind = Array.IndexOf(skins[j].bones, ent);
					if (ind != -1 && bounds[j][ind].Size.Magnitude() > float.Epsilon)
						shouldRemove = false;
				}

				if (shouldRemove)
				{
					value.component.entity.RemoveComponent(value.component);
					value.component = null;
				}
			}
		}
	}
}
