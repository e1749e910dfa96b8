/*
 * Poses a humanoid skeleton from body landmark positions. Execute resolves two component
 * references, the constrained skeleton (slot 0) and the landmark source (slot 1), and does nothing
 * if either one is missing. Run then sets the hip rotation and position, then the chest, head and
 * neck. The legs are posed next, using the hip rotation computed first, and the arms come last.
 * The joint angles come from midpoints, cross products and projections of the landmark vectors,
 * combined with the humanoid's reference pose. Set/GetComponentReference map the two slots by
 * index, and componentCount matches them.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using Entities.Components;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Persistence;
using MessagePack;
using Serilog;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Constraints
{
	[MessagePackObject()]
	public class VisionLandmarksToSkeletonConstraint : ComponentConstraint<VisionSkeletonComponent>
	{
		/// <summary>
		/// The key string stored on disk differs from the property name, so renaming the key breaks
		/// loading saved constraints. This is reference slot 1.
		/// </summary>
		[Key("visionDotsSource")]
		[ExposedProperty("VisionLandmarksSource", false, false)]
		public ConstraintComponentReference<VisionLandmarksComponent> visionLandmarksSource { get; set; } = new ConstraintComponentReference<VisionLandmarksComponent>();

		/// <summary>
		/// Not serialized, so every new instance starts with it false.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("Debug Draw", false, false)]
		public bool debugDraw = false;

		[IgnoreMember]
		private readonly ILogger _logger;

		/// <summary>
		/// This static switch is shared by every instance and is separate from debugDraw. It gates
		/// only the gizmo drawing inside KlokLegs.
		/// </summary>
		private static bool DRAW_LEGS_DEBUG = false;

		/// <summary>
		/// There are two slots: 0 is the constrained skeleton and 1 is the landmark source,
		/// matching the switch cases below.
		/// </summary>
		[IgnoreMember]
		public override int componentCount => 2;

		[IgnoreMember]
		public override string FriendlyName => "VisionLandmarksToSkeleton";

		public VisionLandmarksToSkeletonConstraint()
		{
			this._logger = Logger.GetLogger<VisionLandmarksToSkeletonConstraint>();
		}

		override public void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
		{
			var constrainedVisionSkeletonComponent = constrainedComponent.GetReferencedComponent(animatables);
			// If either reference fails to resolve, the method returns before any bone has been
			// touched.
			if (constrainedVisionSkeletonComponent == null) return;

			var visionDotsComponent = visionLandmarksSource.GetReferencedComponent(animatables);
			if (visionDotsComponent == null) return;

			Run(visionDotsComponent, constrainedVisionSkeletonComponent, debugDraw);
		}

		/// <summary>
		/// Public and static, so the pose can be applied directly from two components without a
		/// constraint instance.
		/// </summary>
		public static void Run(VisionLandmarksComponent src, VisionSkeletonComponent visionSkeletonComponent, bool debugDraw)
		{
			HumanoidComponent humanoid = visionSkeletonComponent.humanoidComponent;

			// Lerp at 0.5 gives the midpoint; for example, hips at (-1,0,0) and (1,0,0) give
			// (0,0,0).
			Vector3 hips = Vector3.Lerp(src.right_hip, src.left_hip, 0.5f);
			Vector3 neck = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);

			Vector3 hipToNeck = Vector3.Normalize(neck - hips);
			// Crossing the spine direction with the right-to-left hip direction gives an axis
			// perpendicular to both. This forward axis and hipToNeck then define the hip
			// orientation.
			Vector3 backAndForth = Vector3.Cross(hipToNeck, Vector3.Normalize(src.left_hip - src.right_hip));

			Quaternion hipRot = backAndForth.LookRotation(hipToNeck);
			// Multiplying by the reference-pose hip rotation adds the skeleton's rest orientation
			// on top of the landmark-derived rotation.
			hipRot *= humanoid.referencePose.GetRotation(HumanBodyBone.Hips);
			humanoid.hip.entity.transform.SetModelRotation(hipRot);
			// X and Y are copied as they are, and only Z is negated.
			humanoid.hip.entity.transform.localPosition = new Vector3(src.global_hip.X,
				src.global_hip.Y,
				-src.global_hip.Z);
			// The order matters: KlokLegs needs hipRot from above, and KlokArms reads shoulder
			// world rotations after the chest has been set here.
			SolveSpineAndHead(humanoid, src, debugDraw);

			KlokLegs(humanoid, src, hipRot);
			KlokArms(humanoid, src);
		}

		private static void SolveSpineAndHead(HumanoidComponent humanoid, VisionLandmarksComponent src,
			bool debugDraw)
		{
			Vector3 hips = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
			Vector3 neck = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
			Vector3 hipToNeck = Vector3.Normalize(neck - hips);
			// This uses the same midpoints as Run, but the forward axis comes from the shoulder
			// line rather than the hip line, so the chest can twist apart from the hips.
			Vector3 backAndForth = Vector3.Cross(
				Vector3.Normalize(neck - hips),
				Vector3.Normalize(src.left_shoulder - src.right_shoulder));

			Quaternion neckRot = backAndForth.LookRotation(hipToNeck);
			neckRot *= humanoid.referencePose.GetRotation(HumanBodyBone.Spine);
			humanoid.chest.entity.transform.SetModelRotation(neckRot);

			// Removing the chest rotation expresses the landmark head rotation relative to the
			// chest.
			Quaternion tHeadRot = Quaternion.Inverse(neckRot) * src.headRotation;
			// The head takes 60% of that relative rotation. Quaternion.Lerp from System.Numerics
			// returns a normalized result.
			Quaternion finhead = Quaternion.Lerp(Quaternion.Identity, tHeadRot, 0.6f);
			humanoid.head.entity.transform.SetLocalRotation(finhead);
			// The neck gets 40% of the head's local rotation, as read back after the head was set.
			Quaternion finneck = Quaternion.Lerp(Quaternion.Identity, humanoid.head.entity.transform.localRotation,0.4f);
			humanoid.neck.entity.transform.localRotation = finneck;
		}

		/// <summary>
		/// Finds the foot of the perpendicular from q onto the line through p1 and p2. For
		/// p1=(0,0,0), p2=(2,0,0) and q=(1,1,0), the perpendicular part is (0,1,0), so
		/// point=(1,0,0). If p1 equals p2, the squared length is zero and the result is NaN.
		/// </summary>
		private static void PointOnLine(ref Vector3 point, Vector3 p1, Vector3 p2, Vector3 q)
		{
			Vector3 l = p2 - p1;
			Vector3 v = q - p1;
			Vector3 l_v_project = v - Vector3.Multiply(l,Vector3.Dot(v, l) / l.LengthSquared());
			point = q - l_v_project;
		}

		private static void KlokLegs(HumanoidComponent humanoid, VisionLandmarksComponent src, Quaternion hipRot)
		{
			Vector3[] hips = { src.left_hip, src.right_hip};
			Vector3[] knees = { src.left_knee, src.right_knee};
			Vector3[] ankles = { src.left_ankle, src.right_ankle};
			Vector3[] heels = { src.left_heel, src.right_heel};
			Vector3[] toes = { src.left_foot_index, src.right_foot_index};

			TransformComponent[] upperleg = { humanoid.leftupperleg.entity.transform, humanoid.rightupperleg.entity.transform};
			TransformComponent[] lowerleg = { humanoid.leftlowerleg.entity.transform, humanoid.rightlowerleg.entity.transform};
			TransformComponent[] foots = { humanoid.leftfoot.entity.transform, humanoid.rightfoot.entity.transform};
			// Index 0 is the left leg and 1 is the right, across all the paired arrays.
			for(int i = 0; i < 2; i++){
				Vector3 hip = hips[i];
				Vector3 knee = knees[i];
				Vector3 ankle = ankles[i];
				var height = Between3Points(hip, knee, ankle);
				var heightAlpha = Mathf.InverseLerpSmoothf(140, 175, height);

				var femur = knees[i] - hips[i];
				var tibia = ankles[i] - knees[i];
				var footTip = toes[i] - heels[i];
				var toeTip = heels[i] - knees[i];
				// This is the normal of the plane that holds the thigh and shin. It becomes zero
				// when the two are collinear.
				var bendNormalSide = Vector3.Cross(femur,tibia);
				var upperLegRot = Vector3.Cross(bendNormalSide, -femur).LookRotation(-femur);
				var lowerLegRot = Vector3.Cross(bendNormalSide, -tibia).LookRotation(-tibia);
				var footRot = footTip.LookRotation(-toeTip);

				var bendNormalFront = Vector3.Normalize(Vector3.Cross(bendNormalSide, (hip - ankle)));
				var hipShoulderCross = Vector3.Normalize(Vector3.Cross(hipRot.MultiplyWithVector(Vector3.UnitX),(hip - ankle)));

				var hipBendRot = Vector3Extensions.FromToRotation(bendNormalFront,hipShoulderCross);
				var legTwistRot = Quaternion.Identity;
				// The plane passes through the hip and is spanned by the side and front normals.
				// The foot direction and the front axis are projected into it so a signed angle
				// can be measured between them about the plane normal.
				var plane = System.Numerics.Plane.CreateFromVertices(hip,hip + bendNormalSide,hip + bendNormalFront);
				var footPosition = PlaneExtensions.Project(plane, hip + Vector3.Normalize(footTip));
				var footToBoneAx = PlaneExtensions.Project(plane, hip + Vector3.Normalize(bendNormalFront));
				var center = PlaneExtensions.Project(plane, hip);
				
				var angleBetweenHipBoneAndFoot  = Vector3Extensions.SignedAngle(Vector3.Normalize(footPosition - center), Vector3.Normalize(footToBoneAx - center), plane.Normal);
				if (DRAW_LEGS_DEBUG)
				{
					EntitiesGizmo.DrawLine("",center,footPosition, EntityTypes.Color.Color.red);
					EntitiesGizmo.DrawLine("",center,footToBoneAx, EntityTypes.Color.Color.blue);
					EntitiesGizmo.DrawText("",hip,$"{angleBetweenHipBoneAndFoot}",1,0);
				}

				// Turns the leg about the hip-to-ankle axis by the measured angle, so the knee
				// plane follows the foot's heading.
				var refRot = NumericsExtension.AngleAxis(angleBetweenHipBoneAndFoot, ankle-hip);

				refRot = Quaternion.Lerp(Quaternion.Identity, refRot, heightAlpha);
				
				upperleg[i].rotation = refRot * legTwistRot * upperLegRot;
				lowerleg[i].rotation = refRot * legTwistRot * lowerLegRot;
				// After the rotation is assigned, each upper leg is turned a further 2.5 degrees
				// about its own Z axis: negative on the left and positive on the right.
				upperleg[i].Rotate(0,0,i == 1 ? 2.5f : -2.5f, TransformSpace.Self);
				foots[i].rotation = footRot;
			}
		}

		private static void KlokArms(HumanoidComponent humanoid, VisionLandmarksComponent src)
		{
			Vector3[] shoulders = { src.left_shoulder, src.right_shoulder };
			Vector3[] elbows = { src.left_elbow, src.right_elbow};
			Vector3[] wrists = { src.left_wrist, src.right_wrist};
			Vector3[] pinkys = { src.left_pinky, src.right_pinky};
			Vector3[] indexs = { src.left_index, src.right_index};

			var shoulderbones = new[]{HumanBodyBone.LeftShoulder, HumanBodyBone.RightShoulder};
			
			TransformComponent[] shoulder = { humanoid.leftshoulder.entity.transform, humanoid.rightshoulder.entity.transform};
			TransformComponent[] upperarm = { humanoid.leftupperarm.entity.transform, humanoid.rightupperarm.entity.transform};
			TransformComponent[] lowerarm = { humanoid.leftlowerarm.entity.transform, humanoid.rightlowerarm.entity.transform};
			TransformComponent[] hand = { humanoid.lefthand.entity.transform, humanoid.righthand.entity.transform};
			// Holds -1 for the left side and +1 for the right. It mirrors the axes and fixed
			// offsets between the two arms.
			var handalphadiff = new[] {-1f, 1f};
			for(int i = 0; i < 2; i++){
				var sref = humanoid.referencePose.GetRotation(shoulderbones[i]);
				shoulder[i].localRotation = sref;
				Vector3 shoulder1 = shoulders[i];
				Vector3 elbow = elbows[i];
				Vector3 wrist = wrists[i];
				Vector3 pinky = pinkys[i];
				Vector3 index = indexs[i];

				var shoulderTipElbow = Vector3.Normalize(elbow - shoulder1);
				var elbowTipWrist = Vector3.Normalize(wrist - elbow);
				var wristTipShoulder = Vector3.Normalize(wrist - shoulder1);
				var elbowTipIndex = Vector3.Normalize(index - elbow);
				var normalSide = Vector3.Cross(Vector3.Normalize(index - pinky),elbowTipIndex) * handalphadiff[i];
				var hangingNormal = Vector3.Cross(shoulderTipElbow,elbowTipWrist);
				float elbowBend = NumericsExtension.Angle(shoulderTipElbow, elbowTipWrist);
				// Turns the elbow bend into a weight between 5 and 25. A nearly straight arm,
				// where hangingNormal degenerates, uses the shoulder's rest down-axis carried onto
				// the shoulder-to-wrist line. A bent arm uses the arm's plane normal.
				float planarAlpha = Mathf.InverseLerp(5,25,elbowBend);
				var armRotation = Vector3Extensions.FromToRotation(shoulder[i].rotation.MultiplyWithVector(new Vector3(handalphadiff[i],0,0)),
					wristTipShoulder);
				var projectedUpDirection =
					armRotation.MultiplyWithVector(
						shoulder[i].rotation.MultiplyWithVector(new Vector3(0, -handalphadiff[i], 0)));
				var chestRot = humanoid.referencePose.GetRotation(HumanBodyBone.Spine);
				var planarPlusHangingNormal = Vector3.Lerp(projectedUpDirection,hangingNormal, planarAlpha);
				// The fixed Euler(180, 0, ±90) offset aligns the look rotation with the bone's own
				// axes, mirrored per side.
				var upperArmRot =  Vector3.Cross(planarPlusHangingNormal, -shoulderTipElbow).LookRotation(-shoulderTipElbow) * NumericsExtension.Euler(180, 0, 90 * handalphadiff[i]);
				
				var lowerArmRot =  Vector3.Cross(planarPlusHangingNormal, -elbowTipWrist).LookRotation(-elbowTipWrist) * NumericsExtension.Euler(180, 0, 90 * handalphadiff[i]);
				var handRot =  elbowTipIndex.LookRotation(normalSide) * NumericsExtension.Euler(0, 90 * -handalphadiff[i], 0);

				var relativeArmRot = Quaternion.Inverse(chestRot) * upperArmRot;
				// The shoulder moves only 10% of the way from its rest world rotation toward the
				// upper arm rotation.
				shoulder[i].rotation = Quaternion.Lerp(shoulder[i].rotation, upperArmRot, 0.1f);
				upperarm[i].rotation =  upperArmRot;
				lowerarm[i].rotation = lowerArmRot;
				hand[i].rotation = handRot;
			}
		}

		/// <summary>
		/// Returns the angle in degrees opposite each side. For sides 3, 4 and 5, this gives about
		/// (36.87, 53.13, 90). If the lengths cannot form a triangle, one angle is 180 and the
		/// others are 0.
		/// </summary>
		public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
		{
			// check if it's impossible to make a triangle because the lengths are too random
			if (dB + dC < dA)
			{
				return new Vector3(180, 0, 0);
			}
			else if (Mathf.Abs(dC - dB) > dA)
			{
				if (dC < dB)
					return new Vector3(0, 180, 0);
				else
					return new Vector3(0, 0, 180);
			}
			else
			{
				var angleA = Angleof(dA, dB, dC);
				var angleB = Angleof(dB, dA, dC);
				var angleC = 180 - angleA - angleB;
				return new Vector3(angleA, angleB, angleC);
			}
		}

		private static float Angleof(float A, float B, float C)
		{
			// This is the law of cosines. Clamping keeps Acos within its domain, and 57.29578
			// converts radians to degrees.
			float cosAngle = Mathf.Clamp((B * B + C * C - A * A) / (2 * B * C), -1, 1);
			return 57.29578f * (float)Math.Acos(cosAngle);
		}
		/// <summary>
		/// Maps a value from one range onto another, clamped at both ends; for example, 5 in 0..10
		/// onto 100..200 gives 150.
		/// </summary>
		private static float Rescalef(float value, float minValue, float maxValue, float outMinValue, float outMaxValue)
		{
			float num = Mathf.Clamp01((value - minValue) / (maxValue - minValue));
			return Mathf.Lerp(outMinValue, outMaxValue, num);
		}
		private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1, HumanBodyBone fingerBone2, HumanBodyBone fingerBone3, Vector3 fingerTip, Vector3 fingerBase, ref float? refFingerLength)
		{
			float fingerLength = (fingerTip - fingerBase).Length();

			// обновление и расчет длины пальца
			if (refFingerLength == null || refFingerLength < fingerLength)
				refFingerLength = fingerLength;

			// вычисление для стадии 1: ладонь
			//    BendingBegin, регулирует дистанцию для начала сгибания пальцев
			var stage1BendingBegin = 0.5f * refFingerLength ?? 1;
			var bendAngle = 0f;
			// Bending starts below half that longest length and reaches -90 at zero length. For
			// example, a longest length of 4 and a current length of 1 give a bend of -45.
			if (fingerLength < stage1BendingBegin)
			{
				bendAngle = -90 * Mathf.Clamp01((stage1BendingBegin - fingerLength) / stage1BendingBegin);
			}

			// 0.017453292 converts degrees to radians. The same X-axis rotation is given to all
			// three finger segments.
			var palmBendingRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.017453292f * bendAngle);
			humanoid.GetBoneEntity(fingerBone1).transform.SetLocalRotation(palmBendingRotation);
			humanoid.GetBoneEntity(fingerBone2).transform.SetLocalRotation(palmBendingRotation);
			humanoid.GetBoneEntity(fingerBone3).transform.SetLocalRotation(palmBendingRotation);
			return bendAngle;
		}

		/// <summary>
		/// Returns the angle at center in degrees. The uneven clamp limits it to about 0.81 to
		/// 179.74 degrees, and a zero-length arm divides by zero.
		/// </summary>
		public static float Between3Points(Vector3 start, Vector3 center, Vector3 end)
		{
			Vector3 from = start - center;
			Vector3 to = end - center;
			Vector3 fromNormalized = from / from.Magnitude();
			Vector3 toNormalized = to / to.Magnitude();
			return (float)(Math.Acos(Mathf.Clamp(Vector3.Dot(fromNormalized, toNormalized), -0.99999f, 0.9999f)) * 57.295780181884766);
		}


		override public void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
		{
			var constrainedVisionSkeletonComponent = constrainedComponent.GetReferencedComponent(animatables);
			if (constrainedVisionSkeletonComponent == null) return;

			var visionDotsComponent = visionLandmarksSource.GetReferencedComponent(animatables);
			if (visionDotsComponent == null) return;
		}

		/// <summary>
		/// Slot 0 is handled by the base class, and slot 1 stores the landmark source path and key.
		/// Any other index is logged and returns false.
		/// </summary>
		public override bool SetComponentReference(int index, string componentpath, string animatablekey)
		{
			switch (index)
			{
				case 0:
				{
					return base.SetComponentReference(index, componentpath, animatablekey);
				}
				case 1:
				{
					visionLandmarksSource.componentPath = componentpath;
					visionLandmarksSource.animatableKey = animatablekey;
					return true;
				}
			}
			_logger.Information($"Index '{index}' is out of bounds");
			return false;
		}

		/// <summary>
		/// Mirrors SetComponentReference. An unknown index returns false, with both outputs set to
		/// null.
		/// </summary>
		public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
		{
			switch (index)
			{
				case 0:
				{
					return base.GetComponentReference(index, out componentpath, out animatablekey);
				}
				case 1:
				{
					componentpath = visionLandmarksSource.componentPath;
					animatablekey = visionLandmarksSource.animatableKey;
					return true;
				}
			}
			_logger.Information($"Index '{index}' is out of bounds");
			componentpath = null;
			animatablekey = null;
			return false;
		}
	}
}
