/*
 * Copies the pose of a source humanoid onto a constrained humanoid each time the constraint
 * executes, compensating for differing reference poses between the two rigs. Execute resolves both
 * humanoids from the animatables, picks retargeting settings from an optional configuration
 * component on the constrained entity, and hands them to the static Run. Run retargets the enabled
 * bone chains in a fixed order (spine and head, then arms, fingers and legs), applies optional
 * neck, shoulder and arm offset angles, sets roll-bone twists, and then aligns the thumbs from
 * hand-relative joint positions. With optimized evaluation, transform update propagation is frozen
 * for most of the run and local rotations are rebuilt from model rotations at chosen points
 * instead. Every run also feeds a static, smoothed evaluation time shared by all instances.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Persistence;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using Entities.Abstractions;
using Entities.Abstractions.Helper;


namespace Entities.Animation.Constraints
{
    /// <summary>
    /// A two-slot constraint: slot 0 is the constrained humanoid handled by the base class, slot 1
    /// is the source humanoid held in sourceComponent; members marked IgnoreMember are left out of
    /// MessagePack serialization, so only the keyed source reference and whatever the base class
    /// serializes are persisted.
    /// </summary>
    [MessagePackObject]
    public class HumanoidRetargetingConstraint
        : ComponentConstraint<HumanoidComponent>
    {
        /// <summary>
        /// Display name only; IgnoreMember keeps it out of the serialized data.
        /// </summary>
        [IgnoreMember]
        public override String FriendlyName { get => "Humanoid Retargeting"; }

        /// <summary>
        /// Both slots take a humanoid, so the index is not inspected.
        /// </summary>
        public override Type GetSourceComponentType(int index)
            => typeof(HumanoidComponent);

        /// <summary>
        /// Static, so every instance's Run writes the same value, in seconds; each run averages the
        /// previous value with its own duration rather than storing the latest one.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Evaluation Time", false)]
        public static float EvaluationTime { get; private set; }

        /// <summary>
        /// Matches the two indices accepted by SetComponentReference and GetComponentReference
        /// below.
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 2;

        [IgnoreMember]
        private readonly ILogger _logger;

        /// <summary>
        /// Serialized under the MessagePack key "source"; starts as an empty reference whose path
        /// and key are filled through SetComponentReference with index 1.
        /// </summary>
        [ExposedProperty("Source", false)]
        [Key("source")]
        public ConstraintComponentReference<HumanoidComponent> sourceComponent { get; set; }
        = new ConstraintComponentReference<HumanoidComponent>();

        /// <summary>
        /// Passed to Run as useOptimizedFlow, which decides whether propagation is frozen and local
        /// rotations are flooded manually.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Optimized Evaluation", false)]
        public Boolean OptimizedEvaluation = true;

        [IgnoreMember]
        [ExposedProperty("Debug Roll Extraction", false)]
        public static bool showRollDebugInfo;

        /// <summary>
        /// Pending request set by CreateConfiguration and consumed by the next Execute that
        /// resolves both humanoids.
        /// </summary>
        [IgnoreMember]
        private Boolean _doCreateConfiguration = false;

        public HumanoidRetargetingConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<HumanoidRetargetingConstraint>();
        }

        /// <summary>
        /// Only records the request; the component is added inside Execute, where the constrained
        /// humanoid's entity is at hand.
        /// </summary>
        [ExposedMethod]
        public void CreateConfiguration()
        {
            _doCreateConfiguration = true;
        }

        /// <summary>
        /// Resolves both humanoids, resolves the settings to use and delegates the actual work to
        /// Run; the pose is left untouched when either reference fails to resolve.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, Boolean forceExecute = false)
        {
            HumanoidComponent constraint = constrainedComponent.GetReferencedComponent(animatables);
            HumanoidComponent source = sourceComponent.GetReferencedComponent(animatables);

            // When either humanoid is missing, every animatable key and its component name are
            // logged at verbose level together with both reference paths, so a broken reference
            // can be traced, and the method returns before touching any configuration or flag.
            if (source == null || constraint == null)
            {
                StringBuilder sourceb = new StringBuilder("Animatables: ");
                foreach (BaseAnimatableReference animatableReference in animatables)
                {
                    sourceb.Append(animatableReference.GetKey() + "; component ")
                           .Append(animatableReference.target.component?.Name ?? "empty component").Append("; ");
                }

                _logger.Verbose("HumanoidRetargetingConstraint: " + sourceb.ToString());
                _logger.Verbose("HumanoidRetargetingConstraint: Could not find components constrained: " +
                                constrainedComponent.fullPath + "; source: " + sourceComponent.fullPath +
                                " for Constraint.");
                return;
            }

            // GetComponent may give null here; the null-conditional access below then leads to the
            // default settings.
            RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent =
                constraint.entity.GetComponent<RetargetedSkinConfigurationsComponent>();
            // A pending request adds the configuration component only if absent and then clears
            // the flag, so one CreateConfiguration call causes at most one add.
            if (_doCreateConfiguration)
            {
                retargetedSkinConfigurationsComponent =
                    constraint.entity.AddComponentIfNotExist<RetargetedSkinConfigurationsComponent>();
                _doCreateConfiguration = false;
            }

            RetargetedSkinConfigurationsComponent.RetargetingConfigurations configurationsComponent =
                retargetedSkinConfigurationsComponent?.configurations;
            // Without a configuration component, or with a component whose configurations are
            // null, the shared DEFAULT settings drive the run.
            if (configurationsComponent == null)
                configurationsComponent = RetargetedSkinConfigurationsComponent.RetargetingConfigurations.DEFAULT;

            RetargetedSkinConfigurationsComponent.RetargetingConfigurations config = configurationsComponent;
            Run(constraint, source, config, OptimizedEvaluation);
        }

        /// <summary>
        /// Static so it can be driven without a constraint instance; the order of steps matters
        /// because later steps read rotations and positions written by earlier ones, for example
        /// the neck and shoulder offsets read chest and upper arm positions produced by chain
        /// retargeting.
        /// </summary>
        public static void Run(HumanoidComponent dst, HumanoidComponent src,
            RetargetedSkinConfigurationsComponent.RetargetingConfigurations config, Boolean useOptimizedFlow = true)
        {
            // Raw Stopwatch ticks; converted to seconds at the end of the run.
            long starttime = Stopwatch.GetTimestamp();

            // Performance Optimization: Freeze internal propogation of changes in
            // transforms within the retageting routine.
            if (useOptimizedFlow)
            {
                // Every FloodLocalRotations call below exists to rebuild local rotations while
                // this freeze is active, and UnFreezeInternalUpdate further down re-enables
                // propagation; both calls only happen on the optimized flow.
                dst.entity.root.transform.FreezeInternalUpdate();
            }

            // Retarget bone chains iff configured
            RetargetChainIfEnabled(config.RetargetSpine, HumanBodyChainEnumerator.Chain.SPINE, dst, src, config, useOptimizedFlow);
            // Head follows the spine so its retargeted world rotation is taken after the spine
            // bones above it have been written.
            RetargetChainIfEnabled(config.RetargetHead, HumanBodyChainEnumerator.Chain.HEAD, dst, src, config, useOptimizedFlow);
            // Spine and head retargeting wrote world rotations; these floods rebuild local
            // rotations from spine to head and from chest to each upper arm before the neck step
            // and the arm chains read them.
            if (useOptimizedFlow) // Performance Optimization: Update all local to solve influence by retargetting.
            {
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Spine)?.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Chest)?.transform, dst.GetBoneEntity(HumanBodyBone.RightUpperArm)?.transform);
                FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Chest)?.transform, dst.GetBoneEntity(HumanBodyBone.LeftUpperArm)?.transform);
            }

            // Fix neck unproper rotations after spine retargetting
            if (config.ApplyNeckAdjustments && Math.Abs(config.NeckExtrusion) > float.Epsilon)
            {
                // The side shift is fixed at zero here, so only the forward tilt about the body's
                // right axis is applied; an extrusion within float.Epsilon of zero skips the step
                // because the rotation would be the identity.
                AdjustNeckLevel(dst, 0, config.NeckExtrusion);
                // Only the neck-to-head stretch changed, so only that stretch is flooded again.
                if (useOptimizedFlow)
                    FloodLocalRotations(dst.GetBoneEntity(HumanBodyBone.Neck)?.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);
            }

            // Arms, fingers and legs run after the spine and neck so their world rotations are
            // computed against the already retargeted torso.
            RetargetChainIfEnabled(config.RetargetLeftArm, HumanBodyChainEnumerator.Chain.LEFT_ARM, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetLeftFingers, HumanBodyChainEnumerator.Chain.LEFT_FINGERS, dst, src,
                config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetRightArm, HumanBodyChainEnumerator.Chain.RIGHT_ARM, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetRightFingers, HumanBodyChainEnumerator.Chain.RIGHT_FINGERS, dst,
                src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetLeftLeg, HumanBodyChainEnumerator.Chain.LEFT_LEG, dst, src, config, useOptimizedFlow);
            RetargetChainIfEnabled(config.RetargetRightLeg, HumanBodyChainEnumerator.Chain.RIGHT_LEG, dst, src, config, useOptimizedFlow);

            // Roll bones are set after all limbs, so the twist is extracted from the limb
            // rotations just retargeted; with extraction off they are reset to their reference
            // pose instead.
            UpdateRollAngles(dst, config.UseRollExtraction);

            // Fix arm unproper rotations after arm retargetting
            if (config.ApplyShoulderAdjustments)
            {
                // Both angles are tested so a zero pair skips the work; each side is then adjusted
                // separately, with signs mirrored inside AdjustShoulderLevel.
                if (Math.Abs(config.ShoulderLevel) > float.Epsilon || Math.Abs(config.ShoulderExtrusion) > float.Epsilon)
                {
                    AdjustShoulderLevel(dst, true, config.ShoulderLevel, config.ShoulderExtrusion);
                    AdjustShoulderLevel(dst, false, config.ShoulderLevel, config.ShoulderExtrusion);
                }
            }

            if (config.ApplyArmAdjustments)
            {
                // Same pattern for the arm offsets; a zero spread and zero preroll leave the arms
                // as retargeted.
                if (Math.Abs(config.ArmSpread) > float.Epsilon || Math.Abs(config.ArmPreRoll) > float.Epsilon)
                {
                    AdjustArmLevel(dst, true, config.ArmSpread, config.ArmPreRoll);
                    AdjustArmLevel(dst, false, config.ArmSpread, config.ArmPreRoll);
                }
            }

            // Update local rotations from model rotations.
            if (useOptimizedFlow)
            {
                // A last flood from the root to the head rebuilds local rotations along that path
                // after all world-space edits, then normal propagation is re-enabled.
                FloodLocalRotations(dst.entity.root.transform, dst.GetBoneEntity(HumanBodyBone.Head)?.transform);
                dst.entity.root.transform.UnFreezeInternalUpdate();
            }

            // Thumb alignment runs after the hierarchy is unfrozen, on top of whatever the finger
            // chains produced.
            if (config.UseAimForThumb)
            {
                // Left thumb: the three thumb joints plus the hand, middle and little finger bones
                // used to build a hand frame.
                ThumbRetargetParams data = new ThumbRetargetParams()
                {
                    thumb1 = HumanBodyBone.LeftThumbProximal,
                    thumb2 = HumanBodyBone.LeftThumbIntermediate,
                    thumb3 = HumanBodyBone.LeftThumbDistal,
                    hand = HumanBodyBone.LeftHand,
                    middle = HumanBodyBone.LeftMiddleProximal,
                    little = HumanBodyBone.LeftLittleProximal
                };

                RetargetThumb(data, dst, src);

                // The same variable is reused with the right-side bones for the second call.
                data = new ThumbRetargetParams()
                {
                    thumb1 = HumanBodyBone.RightThumbProximal,
                    thumb2 = HumanBodyBone.RightThumbIntermediate,
                    thumb3 = HumanBodyBone.RightThumbDistal,
                    hand = HumanBodyBone.RightHand,
                    middle = HumanBodyBone.RightMiddleProximal,
                    little = HumanBodyBone.RightLittleProximal
                };
                RetargetThumb(data, dst, src);
            }

            long endtime = Stopwatch.GetTimestamp();
            // Tick difference divided by ticks per second gives seconds.
            double num1 = (endtime - starttime) / (double)Stopwatch.Frequency;

            // Each run gives its own duration half the weight: a previous value of 0.002 s and a
            // run of 0.004 s give 0.003 s, and the value converges toward the recent run times.
            EvaluationTime = (EvaluationTime + (float)num1) * 0.5f;
        }

        /// <summary>
        /// Update local rotations from model rotations, from the start bone (included) downwards until the end bone
        /// (excluded). Used to solve ordering problems for constraints that depend on data solved by their
        /// predecessors (i.e. fingertip ik constraints based on upstream FK constraints!)
        /// </summary>
        /// <param name="transform">Bone to start flooding downwards from.</param>
        /// <param name="endTransform">Bone that marks the end of the flooding (excluded)</param>
        private static void FloodLocalRotations(TransformComponent transform, TransformComponent endTransform)
        {
            // A null start, such as a missing bone, does nothing.
            if (transform == null)
                return;
            // Local rotation is inverse(parent world) times world; with no parent the lifted
            // nullable product is null and the world rotation is used directly as the local one.
            Quaternion rotation =
                ((Quaternion?)transform.parent?.rotation.Invert() * transform.rotation) ?? transform.rotation;
            transform.SetLocalRotation(rotation);
            transform.UpdateInternalPosition();
            transform.UpdateInteralWorldMatrix();

            // If start and end coincide, only the start is refreshed; otherwise the end bone
            // itself is never touched here.
            if (transform == endTransform)
                return;
            // Bones come ordered from just below the start downward, so each parent is refreshed
            // before its children; a null end yields no extra bones and only the start is updated.
            TransformComponent[] inbetweenBones = GetInbetweenBones(transform, endTransform);
            for (int j = 0; j < inbetweenBones.Length; j++)
            {
                TransformComponent child = inbetweenBones[j];
                rotation = ((Quaternion?) child.parent?.rotation.Invert() * child.rotation) ?? child.rotation;
                child.SetLocalRotation(rotation);
                child.UpdateInternalPosition();
                child.UpdateInteralWorldMatrix();
            }
        }

        /// <summary>
        /// Flood transformations of the given transform and of all transforms that are located inbetween it and the
        /// end transform downwards in the hierarchy, excluding the end transform.
        /// </summary>
        private static void PropagateWorldRotationChange(TransformComponent transform, TransformComponent endTransform)
        {
            // Refreshes the cached rotation and position of the start bone first, then of each
            // bone strictly between start and end, in top-down order.
            transform.UpdateInternalRotation();
            transform.UpdateInternalPosition();

            TransformComponent[] inbetweenBones = GetInbetweenBones(transform, endTransform);
            for (int j = 0, b = inbetweenBones.Length; j < b; j++)
            {
                inbetweenBones[j].UpdateInternalRotation();
                inbetweenBones[j].UpdateInternalPosition();
            }
        }

        /// <summary>
        /// Traverse downwards in the transformation hierarchy and update all transforms saving the current
        /// transfomation updates, that are located within a certain depth.
        /// </summary>
        private static void PropogateWorldRotationChangeDepth(TransformComponent transform, int currentDepth,
            int depthLimit)
        {
            // The bone is refreshed before the depth test, so a bone at the limit is still
            // updated; called with depth 0 and limit 2, this covers three generations below the
            // caller's start bone.
            transform.UpdateInternalRotation();
            if (currentDepth >= depthLimit)
                return;
            for (int i = 0; i < transform.childCount; i++)
            {
                PropogateWorldRotationChangeDepth(transform.GetChild(i), currentDepth + 1, depthLimit);
            }
        }

        /// <summary>
        /// Calculate and apply roll angle extraction several bones if enabled.
        /// </summary>
        public static void UpdateRollAngles(HumanoidComponent dst, bool useRollExtraction)
        {
            TransformComponent root = dst.entity.root?.transform;

            // Each roll bone is optional and its helpers run only when the destination rig has it;
            // bones missing from the pair passed to a Calculate helper give a roll of zero, and
            // ApplyRollAngle then writes the reference rotation unchanged.
            if (useRollExtraction)
            {
                float roll;

                if (dst.GetBoneEntity(HumanBodyBone.LeftShoulderRoll) != null)
                {
                    // Shoulder roll: the twist is measured between shoulder, upper arm and lower
                    // arm, negated, and applied with weight 0.5, so the roll bone carries half of
                    // it.
                    roll = CalculateRollAngleForUpperArm(dst, HumanBodyBone.LeftShoulder, HumanBodyBone.LeftUpperArm,
                        HumanBodyBone.LeftLowerArm);
                    ApplyRollAngle(dst, -roll, 0.5f, HumanBodyBone.LeftShoulderRoll, HumanBodyBone.LeftLowerArm);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightShoulderRoll) != null)
                {
                    roll = CalculateRollAngleForUpperArm(dst, HumanBodyBone.RightShoulder, HumanBodyBone.RightUpperArm,
                        HumanBodyBone.RightLowerArm);
                    ApplyRollAngle(dst, -roll, 0.5f, HumanBodyBone.RightShoulderRoll, HumanBodyBone.RightLowerArm);
                }

                // Forearm roll uses the full twist between lower arm and hand, without negation.
                if (dst.GetBoneEntity(HumanBodyBone.LeftArmRoll) != null)
                {
                    roll = CalculateRollAngleForLowerArm(dst, HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand);
                    ApplyRollAngle(dst, roll, 1.0f, HumanBodyBone.LeftArmRoll, HumanBodyBone.LeftHand);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightArmRoll) != null)
                {
                    roll = CalculateRollAngleForLowerArm(dst, HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand);
                    ApplyRollAngle(dst, roll, 1.0f, HumanBodyBone.RightArmRoll, HumanBodyBone.RightHand);
                }

                // Thigh roll takes half of the twist measured between hips, upper leg and lower
                // leg.
                if (dst.GetBoneEntity(HumanBodyBone.LeftThighRoll) != null)
                {
                    roll = CalculateRollAngleForLeg(dst, true);
                    ApplyRollAngle(dst, roll, 0.5f, HumanBodyBone.LeftThighRoll, HumanBodyBone.LeftLowerLeg);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightThighRoll) != null)
                {
                    roll = CalculateRollAngleForLeg(dst, false);
                    ApplyRollAngle(dst, roll, 0.5f, HumanBodyBone.RightThighRoll, HumanBodyBone.RightLowerLeg);
                }

                // Calf roll measures the twist between lower leg, foot and toes and applies it
                // negated at full weight.
                if (dst.GetBoneEntity(HumanBodyBone.LeftCalfRoll) != null)
                {
                    roll = CalculateRollAngleForLowerLeg(dst, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot,
                        HumanBodyBone.LeftToes);
                    ApplyRollAngle(dst, -roll, 1.0f, HumanBodyBone.LeftCalfRoll, HumanBodyBone.LeftFoot);
                }

                if (dst.GetBoneEntity(HumanBodyBone.RightCalfRoll) != null)
                {
                    roll = CalculateRollAngleForLowerLeg(dst, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot,
                        HumanBodyBone.RightToes);
                    ApplyRollAngle(dst, -roll, 1.0f, HumanBodyBone.RightCalfRoll, HumanBodyBone.RightFoot);
                }
            }
            else
            {
                ResetRollAngles(dst);
            }
        }

        /// <summary>
        /// Reset all influenced roll angle bones' local rotation to its reference pose value.
        /// </summary>
        private static unsafe void ResetRollAngles(HumanoidComponent dst)
        {
            // Lists all eight roll bones, matching the fixed loop bound below.
            Span<HumanBodyBone> rollBones = stackalloc[]
            {
                HumanBodyBone.LeftArmRoll, HumanBodyBone.LeftCalfRoll, HumanBodyBone.LeftShoulderRoll,
                HumanBodyBone.LeftThighRoll,
                HumanBodyBone.RightArmRoll, HumanBodyBone.RightCalfRoll, HumanBodyBone.RightShoulderRoll,
                HumanBodyBone.RightThighRoll,
            };

            for (int i = 0; i < 8; i++)
            {
                Entity rolldst = dst.GetBoneEntity(rollBones[i]);
                // Missing roll bones are skipped; present ones get their reference-pose local
                // rotation back, which removes any twist set by an earlier extraction.
                if (rolldst != null)
                {
                    Quaternion refrot = dst.referencePose.GetRollLocalRotation(rollBones[i]);
                    rolldst.transform.SetLocalRotation(refrot);
                }
            }
        }

        /// <summary>
        /// Calculate roll angle extraction for the thigh roll bones.
        /// </summary>
        internal static float CalculateRollAngleForLeg(HumanoidComponent humanoid, bool isLeft)
        {
            // Unlike the other roll helpers, these lookups are dereferenced without null checks,
            // so both legs and the hips must exist; UpdateRollAngles only checks for the thigh
            // roll bone before calling this.
            TransformComponent leftUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform;
            TransformComponent rightUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;
            TransformComponent leftLowerLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            TransformComponent rightLowerLeg = humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;
            TransformComponent hip = humanoid.GetBoneEntity(HumanBodyBone.Hips).transform;

            TransformComponent a = hip;
            TransformComponent b = isLeft ? leftUpperLeg : rightUpperLeg;
            TransformComponent c = isLeft ? leftLowerLeg : rightLowerLeg;
            HumanBodyBone boneEnum = isLeft ? HumanBodyBone.LeftUpperLeg : HumanBodyBone.RightUpperLeg;

            // source is the upper leg's rotation relative to the hips, wrapped in reference
            // rotations so it equals the identity when both bones sit at their reference model
            // rotations: refHips * inverse(refHips) * refLeg * inverse(refLeg).
            Quaternion cross = humanoid.referencePose.GetRotation(HumanBodyBone.Hips);
            Quaternion crossB = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneEnum));
            Quaternion aInv = Quaternion.Inverse(a.modelRotation);
            Quaternion source = (((cross * aInv) * b.modelRotation) * crossB);
            // cAxis is the hips' reference-aligned -Z axis in model space; sAxis points from the
            // upper leg toward the lower leg, and both go with source to AzimuthRotation.Roll.
            Quaternion refRotation = a.modelRotation * cross;
            Vector3 cAxis = refRotation.MultiplyWithVector(-Vector3.UnitZ);
            Vector3 sAxis = -Vector3.Normalize(b.position - c.position);

            float roll = AzimuthRotation.Roll(source, sAxis, cAxis);
            return roll;
        }

        /// <summary>
        /// Calculate roll angle extraction for the shoulder roll bones.
        /// </summary>
        internal static float CalculateRollAngleForUpperArm(HumanoidComponent humanoid, HumanBodyBone parentBoneName,
            HumanBodyBone boneName, HumanBodyBone endBoneName)
        {
            // These hold the parent, the bone and the end bone passed by the caller, which
            // supplies either side; any missing one gives a roll of zero.
            TransformComponent leftUpperArm = humanoid.GetBoneEntity(parentBoneName)?.transform;
            TransformComponent rightUpperArm = humanoid.GetBoneEntity(boneName)?.transform;
            TransformComponent leftLowerArm = humanoid.GetBoneEntity(endBoneName)?.transform;

            if (leftUpperArm == null || rightUpperArm == null || leftLowerArm == null)
                return 0;

            TransformComponent a = leftUpperArm;
            TransformComponent b = rightUpperArm;
            TransformComponent c = leftLowerArm;
            HumanBodyBone boneEnum = boneName;
            HumanBodyBone parentBoneEnum = parentBoneName;

            // As in the leg helper, source is the identity when parent and bone are at their
            // reference model rotations.
            Quaternion cross = humanoid.referencePose.GetRotation(parentBoneEnum);
            Quaternion crossC = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneEnum));
            Quaternion aInv = Quaternion.Inverse(a.modelRotation);
            Quaternion source = (((cross * aInv) * b.modelRotation) * crossC);
            Quaternion refRotation = a.modelRotation * cross;
            Vector3 cAxis = refRotation.MultiplyWithVector(-Vector3.UnitZ);
            Vector3 sAxis;
            // sAxis runs from the bone toward the end bone, along the upper arm.
            sAxis = -Vector3.Normalize(b.position - c.position);
            // cAxis is normalized here before it reaches AzimuthRotation.Roll.
            float roll = AzimuthRotation.Roll(source, sAxis, Vector3.Normalize(cAxis));

            return roll;
        }

        /// <summary>
        /// Calculate roll angle extraction for the lower arm roll bones.
        /// </summary>
        internal static float CalculateRollAngleForLowerArm(HumanoidComponent humanoid, HumanBodyBone parentBoneName,
            HumanBodyBone boneName)
        {
            TransformComponent leftUpperArm = humanoid.GetBoneEntity(parentBoneName)?.transform;
            TransformComponent leftLowerArm = humanoid.GetBoneEntity(boneName)?.transform;

            // Either bone missing gives a roll of zero, which ApplyRollAngle turns into the plain
            // reference rotation.
            if (leftUpperArm == null || leftLowerArm == null)
                return 0;

            TransformComponent a = leftUpperArm;
            TransformComponent b = leftLowerArm;
            HumanBodyBone boneEnum = boneName;
            HumanBodyBone parentBoneEnum = parentBoneName;

            // Same reference-relative construction as the other helpers, with the lower arm as
            // parent and the hand as bone in the calls from UpdateRollAngles.
            Quaternion cross = humanoid.referencePose.GetRotation(parentBoneEnum);
            Quaternion crossB = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneEnum));
            Quaternion aInv = Quaternion.Inverse(a.modelRotation);
            Quaternion source = (((cross * aInv) * b.modelRotation) * crossB);
            Quaternion refRotation = a.modelRotation * cross;
            Vector3 cAxis = refRotation.MultiplyWithVector(-Vector3.UnitZ);
            Vector3 sAxis;
            // sAxis runs from the parent toward the bone, i.e. from the lower arm toward the hand
            // for those calls.
            sAxis = -Vector3.Normalize(a.position - b.position);
            float roll = AzimuthRotation.Roll(source, sAxis, Vector3.Normalize(cAxis));

            return roll;
        }


        /// <summary>
        /// Apply roll angle and corrects its orientation to LocalSpace.
        /// </summary>
        internal static void ApplyRollAngle(HumanoidComponent humanoid, float angle, float mult,
            HumanBodyBone rollBoneName, HumanBodyBone boneName)
        {
            TransformComponent bone = humanoid.GetBoneEntity(boneName)?.transform;
            TransformComponent rollBone = humanoid.GetBoneEntity(rollBoneName)?.transform;
            if (bone == null || rollBone == null)
                return;
            // The twist is applied on top of the reference local rotation rather than the current
            // one, so repeated runs replace the previous twist instead of adding to it.
            Quaternion refrot = humanoid.referencePose.GetRollLocalRotation(rollBoneName);
            Quaternion delta = Quaternion.Identity;

            // The dominant component of the bone's local offset picks the rotation axis, and its
            // sign keeps the twist direction consistent with the way the rig's bone axis points;
            // e.g. (0.02, -0.25, 0.01) selects Y with sign -1, so angle 0.4 and mult 0.5 give
            // Euler (0, -0.2, 0).
            if (Mathf.Abs(bone.localPosition.X) > Mathf.Abs(bone.localPosition.Y) &&
                Mathf.Abs(bone.localPosition.X) > Mathf.Abs(bone.localPosition.Z))
            {
                float sign = bone.localPosition.X > 0f ? 1f : -1f;
                delta = NumericsExtension.Euler(new Vector3(sign * angle * mult, 0, 0));
            }
            else if (Mathf.Abs(bone.localPosition.Y) > Mathf.Abs(bone.localPosition.X) &&
                     Mathf.Abs(bone.localPosition.Y) > Mathf.Abs(bone.localPosition.Z))
            {
                float sign = bone.localPosition.Y > 0f ? 1f : -1f;
                delta = NumericsExtension.Euler(new Vector3(0, sign * angle * mult, 0));
            }
            else
            {
                // Strict comparisons send ties to this branch too, and a zero offset lands here
                // with sign -1.
                float sign = bone.localPosition.Z > 0f ? 1f : -1f;
                delta = NumericsExtension.Euler(new Vector3(0, 0, sign * angle * mult));
            }

            rollBone?.SetLocalRotation(delta * refrot);
        }

        /// <summary>
        /// Calculate roll angle extraction for the calf roll bones.
        /// </summary>
        internal static float CalculateRollAngleForLowerLeg(HumanoidComponent humanoid, HumanBodyBone parentBoneName,
            HumanBodyBone boneName, HumanBodyBone endBoneName)
        {
            // Called with lower leg, foot and toes; any missing one gives a roll of zero.
            TransformComponent leftUpperLeg = humanoid.GetBoneEntity(parentBoneName)?.transform;
            TransformComponent leftLowerLeg = humanoid.GetBoneEntity(boneName)?.transform;
            TransformComponent leftFoot = humanoid.GetBoneEntity(endBoneName)?.transform;

            if (leftUpperLeg == null || leftLowerLeg == null || leftFoot == null)
                return 0;

            TransformComponent a = leftUpperLeg;
            TransformComponent b = leftLowerLeg;
            TransformComponent c = leftFoot;

            HumanBodyBone boneEnum = boneName;
            HumanBodyBone parentBoneEnum = parentBoneName;

            // source again equals the identity at the reference pose.
            Quaternion cross = humanoid.referencePose.GetRotation(parentBoneEnum);
            Quaternion crossB = Quaternion.Inverse(humanoid.referencePose.GetRotation(boneEnum));
            Quaternion aInv = Quaternion.Inverse(a.modelRotation);
            Quaternion source = (((cross * aInv) * b.modelRotation) * crossB);
            // Here the comparison axis comes from positions, pointing from the bone to the end
            // bone, and sAxis points from the bone back to its parent.
            Vector3 cAxis = c.position - b.position;
            Vector3 sAxis = Vector3.Normalize(a.position - b.position);
            float roll = AzimuthRotation.Roll(source, sAxis, Vector3.Normalize(cAxis));
            return roll;
        }

        /// <summary>
        /// Retarget chain of elements iff the chain is enabled.
        /// </summary>
        private static void RetargetChainIfEnabled(bool isEnabled, HumanBodyChainEnumerator.Chain chain,
            HumanoidComponent target, HumanoidComponent source,
            RetargetedSkinConfigurationsComponent.RetargetingConfigurations config, bool propagateChanges = true)
        {
            // Disabled chains return immediately, so Run's fixed order only costs work for enabled
            // ones.
            if (!isEnabled)
                return;

            // Bones are walked in chain order, so each retargeted bone is written after the bones
            // above it in the chain.
            ReadOnlySpan<HumanBodyBone> chainBones = HumanBodyChainEnumerator.ChainToArray(chain);

            int counter = 0;
            int numberOfBones = chainBones.Length;

            while (counter < numberOfBones)
            {
                // Propagation runs only for bones Retarget actually wrote, and only when
                // propagateChanges is set; Run passes its optimized flag here.
                if (Retarget(chainBones[counter], target, source, config) && propagateChanges)
                {
                    // With mirroring, Retarget wrote the opposite-side destination bone, so the
                    // start is looked up through the same mapping.
                    TransformComponent startTransform =
                        target.GetBoneEntity(
                            config.Mirror
                                ? HumanBodyBoneUtils.GetMirrorBone(chainBones[counter])
                                : (chainBones[counter])).transform;

                    TransformComponent endTransform = null;
                    // Search for the next element that is also an retargeted bone to ensure
                    // fast propogation of transformation updates throughout the hierarchy.
                    for (int i = counter + 1; i < numberOfBones; i++)
                    {
                        HumanBodyBone currentBone = chainBones[i];
                        HumanBodyBone mirroredBone =
                            !config.Mirror ? currentBone : HumanBodyBoneUtils.GetMirrorBone(currentBone);
                        // Uses the same destination and source pairing as Retarget, so the end is
                        // the next bone that Retarget will write in this chain.
                        if (GetBoneEntities(out Entity dstEntity, out Entity srcEntity, mirroredBone, currentBone, target,
                                source))
                        {
                            endTransform = dstEntity.transform;
                            break;
                        }
                    }

                    // fast propogation of changes to neighbours (start & end transforms)
                    if (endTransform != null)
                    {
                        // Refreshes the start and every bone strictly between it and the next
                        // retargeted bone, so that bone reads current parents when it is written.
                        PropagateWorldRotationChange(startTransform, endTransform);
                    }
                    // fast propogation of changes to hip transform
                    else
                    {
                        // With no later retargeted bone, such as at the chain's last bone, the
                        // start's children down to two levels further are refreshed; the start
                        // itself is not refreshed on this path.
                        int depth = 0;
                        // update neighbours via DFT down unil maximum depth of 2
                        for (int i = 0; i < startTransform.childCount; i++)
                        {
                            PropogateWorldRotationChangeDepth(startTransform.GetChild(i), depth, depthLimit: 2);
                        }
                    }
                }

                counter++;
            }
        }

        /// <summary>
        /// Get all visited bones inbetween the two bones on the path from the last bone up to the first bone,
        /// ordered from the first bone downwards (both bones excluded).
        /// </summary>
        private static TransformComponent[] GetInbetweenBones(TransformComponent first, TransformComponent last)
        {
            // Equal bones or a null end give an empty array.
            if (first == last || last == null)
                return Array.Empty<TransformComponent>();
            // The first pass counts ancestors of last strictly below first; if first is not an
            // ancestor, the walk runs to the root and every ancestor of last is counted.
            int numberOfBonesInbetween = 0;
            TransformComponent current = last.parent;
            while (current != null && current != first)
            {
                numberOfBonesInbetween++;
                current = current.parent;
            }

            if (numberOfBonesInbetween == 0)
                return Array.Empty<TransformComponent>();
            // The second pass fills from the back so the result reads top-down: for first A and
            // last D in A > B > C > D it yields [B, C].
            var bonesDepthOrderedList = new TransformComponent[numberOfBonesInbetween];
            current = last.parent;
            int j = 1;
            while ((current != null) && (current != first))
            {
                bonesDepthOrderedList[numberOfBonesInbetween - j] = current;
                current = current.parent;
                j++;
            }

            return bonesDepthOrderedList;
        }

        private static bool GetBoneEntities(out Entity dstEntity, out Entity srcEntity, HumanBodyBone dstBone,
            HumanBodyBone srcBone, HumanoidComponent dst, HumanoidComponent source)
        {
            // Both out values are always assigned; success also needs a destination root, because
            // Retarget reads dstEntity.root.transform.
            dstEntity = dst.GetBoneEntity(dstBone);
            srcEntity = source.GetBoneEntity(srcBone);

            return (dstEntity != null && srcEntity != null) && dstEntity.root != null;
        }

        /// <summary>
        /// Retarget a bone child bone element from a source humanoid to the destination humanoid.
        /// Performance: 0.063 ms per bone evaluation.
        /// </summary>
        private static bool Retarget(HumanBodyBone bone, HumanoidComponent dst, HumanoidComponent source,
            RetargetedSkinConfigurationsComponent.RetargetingConfigurations config)
        {
            // With mirroring, the source bone drives the opposite-side destination bone, and the
            // reference rotations below are looked up for that destination bone.
            HumanBodyBone humanBodyBone = !config.Mirror ? bone : HumanBodyBoneUtils.GetMirrorBone(bone);

            // Apply anatomy rotation alignment, since source and external humanoids may
            // differ in anatomy -> do that by using reference poses for computing a global rotation offset.

            if (GetBoneEntities(out Entity dstEntity, out Entity srcEntity, humanBodyBone, bone, dst, source) == false)
                return false;

            // leftInv takes the source's reference rotation of the destination bone to the
            // destination's own reference rotation of it.
            Quaternion leftInv = (Quaternion.Inverse(source.referencePose.GetRotation(humanBodyBone, false)) *
                                  dst.referencePose.GetRotation(humanBodyBone, false));
            // workingRotation is the source bone's current model rotation taken relative to its
            // reference rotation.
            Quaternion workingRotation =
                Quaternion.Inverse(source.referencePose.GetRotation(bone, false)) * srcEntity.transform.modelRotation;

            // Sandwiching by the unit quaternion (1, 0, 0, 0), a half turn about X, turns a
            // rotation axis (x, y, z) into (x, -y, -z), which is the rotation reflected across the
            // YZ plane; the hip offset below flips X to match.
            if (config.Mirror)
            {
                Vector3 right = Vector3.UnitX;
                var mirrorQ = new Quaternion(right.X, right.Y, right.Z, 0);
                mirrorQ = Quaternion.Normalize(mirrorQ);
                workingRotation = mirrorQ * workingRotation * mirrorQ;
            }

            // Combine
            workingRotation = (source.referencePose.GetRotation(humanBodyBone, false) * workingRotation);
            // Without mirroring this is root * srcModel * inverse(srcRef) * dstRef; with the
            // source at its reference pose it reduces to root * dstRef, so the destination bone
            // takes its own reference pose in world space.
            Quaternion rotation180 = (dstEntity.root.transform.rotation * workingRotation) * leftInv;
            dstEntity.transform.rotation = rotation180;

            // Adapt humanBody position by humanoid retarget ratio.
            if (bone == HumanBodyBone.Hips)
            {    
                // Unless matching the source exactly, the source hips' offset from their reference
                // position is scaled by the height ratio and added to the destination's reference
                // hip position.
                if (config.DoMatchSource == false)
                {
                    // dstReference holds the source humanoid's reference hip position and
                    // srcReference the destination's, so the ratio below is destination hip height
                    // over source hip height.
                    Vector3 dstReference = source.referencePose.HipPosition;
                    Vector3 srcReference = dst.referencePose.HipPosition;

                    // Calculate ratio automatically
                    if (config.UseManualRetargetRatio == false)
                    {
                        // Example: source reference hip height 1.0 and destination 0.8 give a
                        // ratio of 0.8; a zero height on either side gives 1. The ratio is written
                        // into config, so later reads see it.
                        float originalHipHeight = dstReference.Magnitude();
                        float hipHeight = srcReference.Magnitude();

                        if (originalHipHeight > 0f && hipHeight > 0f)
                            config.RetargetRatio = hipHeight / originalHipHeight;
                        else
                            config.RetargetRatio = 1;
                    }

                    // With ratio 0.8, a source hip raised 0.1 above its reference raises the
                    // destination hip by 0.08; mirroring flips X and each lock zeroes its axis,
                    // keeping the hips in place along it.
                    Vector3 animDelta = srcEntity.transform.modelPosition - dstReference;
                    if (config.Mirror) animDelta.X *= -1;
                    if (config.LockOnPlaceX) animDelta.X = 0;
                    if (config.LockOnPlaceY) animDelta.Y = 0;
                    if (config.LockOnPlaceZ) animDelta.Z = 0;
                    // The sum is in model space; TransformPoint on the destination root turns it
                    // into a world position.
                    dstEntity.transform.position = dstEntity.root.transform.TransformPoint(srcReference + config.RetargetRatio * animDelta);
                }
                else
                {
                    // Matching the source copies the model position unscaled and ignores the
                    // mirror and lock settings.
                    dstEntity.transform.SetModelPosition(srcEntity.transform.modelPosition);
                }
            }

            return true;
        }

        /// <summary>
        /// Holds the six bones one thumb alignment needs in a single array, so RetargetThumb can
        /// check them all in one loop; each named property reads and writes a fixed slot of that
        /// array.
        /// </summary>
        private class ThumbRetargetParams
        {
            /// <remarks>
            /// hand thumb1 thumb2 thumb3 middle little
            /// </remarks>
            public const int NUMBER_OF_REQUIRED_BONES = 6;

            /// <summary>
            /// Slot order: hand, thumb1, thumb2, thumb3, middle, little.
            /// </summary>
            internal readonly HumanBodyBone[] requiredBones =
                new HumanBodyBone[NUMBER_OF_REQUIRED_BONES];

            public HumanBodyBone hand
            {
                get => requiredBones[0];
                set => requiredBones[0] = value;
            }

            public HumanBodyBone thumb1
            {
                get => requiredBones[1];
                set => requiredBones[1] = value;
            }

            public HumanBodyBone thumb2
            {
                get => requiredBones[2];
                set => requiredBones[2] = value;
            }

            public HumanBodyBone thumb3
            {
                get => requiredBones[3];
                set => requiredBones[3] = value;
            }

            public HumanBodyBone middle
            {
                get => requiredBones[4];
                set => requiredBones[4] = value;
            }

            public HumanBodyBone little
            {
                get => requiredBones[5];
                set => requiredBones[5] = value;
            }
        }

        /// <remarks>
        /// This is an sophisticated version of sausage alignment for the thumb.
        /// </remarks>
        private static bool RetargetThumb(ThumbRetargetParams data, HumanoidComponent dst, HumanoidComponent src,
            bool debugDraw = false)
        {
            // Every one of the six bones must exist on both humanoids; otherwise nothing is
            // changed and false is returned.
            for (int i = 0; i < ThumbRetargetParams.NUMBER_OF_REQUIRED_BONES; i++)
            {
                if (src.GetBoneEntity(data.requiredBones[i]) == null || dst.GetBoneEntity(data.requiredBones[i]) == null)
                {
                    return false;
                }
            }

            // Source
            TransformComponent wrist = src.GetBoneEntity(data.hand).transform;
            // Source thumb base, hand, little and middle positions define a hand frame independent
            // of how the hand is oriented.
            Vector3 thumbCMC = src.GetBoneEntity(data.thumb1).transform.position;
            Vector3 hand = src.GetBoneEntity(data.hand).transform.position;
            Vector3 little = src.GetBoneEntity(data.little).transform.position;
            Vector3 middle = src.GetBoneEntity(data.middle).transform.position;

            // Build out vector
            Vector3 handToHandPreX = little - thumbCMC;
            Vector3 handToHandPostX = little - hand;

            // If either direction cannot be normalized, the method returns false before any
            // destination bone is written.
            if (!handToHandPreX.NormalizeSafe() || !handToHandPostX.NormalizeSafe())
                return false;
            
            // The out vector is the normal of the plane through the thumb base, the hand and the
            // little finger base.
            Vector3 outVector = Vector3.Cross(handToHandPreX, handToHandPostX);
            outVector = Vector3.Normalize(outVector);

            // Build forward vector
            Vector3 handToFront = middle - hand;

            if (!handToFront.NormalizeSafe())
                return false;
            
            // Hand frame: forward toward the middle finger base, up along that palm normal.
            Quaternion facingRotation = QuaternionExtensions.LookRotation(handToFront, outVector);
            // Thumb joint positions relative to the wrist, expressed in the hand frame, so they no
            // longer depend on where the hand is or how it is turned.
            Vector3
                localThumbCMC = (facingRotation.Invert()).MultiplyWithVector(src.GetBoneEntity(data.thumb1).transform.position -
                                                             wrist.position);
            Vector3 localThumbMCP = (facingRotation.Invert()).MultiplyWithVector(src.GetBoneEntity(data.thumb2).transform.position -
                                                             wrist.position);
            Vector3 localThumbIP = (facingRotation.Invert()).MultiplyWithVector(src.GetBoneEntity(data.thumb3).transform.position -
                                                            wrist.position);

            if (debugDraw)
                EntitiesGizmo.DrawLine("", src.GetBoneEntity(data.thumb1).transform.position + new Vector3(0, .01f, 0),
                    src.GetBoneEntity(data.thumb2).transform.position + new Vector3(0, .01f, 0), Color.blue);

            // Build new positions for dst
            TransformComponent dstWrist = dst.GetBoneEntity(data.hand).transform;
            Vector3 dstThumbCMC = dst.GetBoneEntity(data.thumb1).transform.position;
            Vector3 dstHand = dst.GetBoneEntity(data.hand).transform.position;
            Vector3 dstLittle = dst.GetBoneEntity(data.little).transform.position;
            Vector3 dstMiddle = dst.GetBoneEntity(data.middle).transform.position;

            // The same hand frame is built on the destination.
            Vector3 dstOutVector = Vector3.Cross(Vector3.Normalize(dstLittle - dstThumbCMC),
                Vector3.Normalize(dstLittle - dstHand));
            dstOutVector = Vector3.Normalize(dstOutVector);

            Vector3 dstHandToFront = Vector3.Normalize(dstMiddle - dstHand);
            Quaternion dstFacingRotation = QuaternionExtensions.LookRotation(dstHandToFront, dstOutVector);

            // Mapping the hand-frame offsets into the destination frame and adding the destination
            // wrist gives world target positions for the three destination thumb joints; the local
            // variables now hold those targets.
            localThumbCMC = dstFacingRotation.MultiplyWithVector(localThumbCMC) + dstWrist.position;
            localThumbMCP = dstFacingRotation.MultiplyWithVector(localThumbMCP) + dstWrist.position;
            localThumbIP = dstFacingRotation.MultiplyWithVector(localThumbIP) + dstWrist.position;

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("", localThumbCMC, localThumbMCP, Color.blue);
                EntitiesGizmo.DrawLine("", localThumbMCP, localThumbIP, Color.green);
            }
            
            // Misc
            Quaternion startRot1 = dst.GetBoneEntity(data.thumb2).transform.localRotation;
            // Local rotations of thumb2 and thumb3 are saved because the reference reset below
            // overwrites them; they are restored before the second segment is aligned.
            Quaternion startRot2 = dst.GetBoneEntity(data.thumb3).transform.localRotation;

            // Apply out with little and thumb1
            Vector3 dstThumbCMCT = dst.GetBoneEntity(data.thumb1).transform.position;
            Vector3 dstHandT = dst.GetBoneEntity(data.hand).transform.position;
            Vector3 dstLittleT = dst.GetBoneEntity(data.little).transform.position;
            // U is the destination palm normal, used as the up vector for every look rotation that
            // follows.
            Vector3 U = Vector3.Cross(Vector3.Normalize(dstLittleT - dstThumbCMCT), Vector3.Normalize(dstLittleT - dstHandT));
            U = Vector3.Normalize(U);

            if (debugDraw)
                EntitiesGizmo.DrawLine("", dstHandT, dstHandT + U, Color.darkgrey);
            
            Vector3 forward = Vector3.Normalize(localThumbMCP - localThumbCMC);
            
            if (debugDraw)
                EntitiesGizmo.DrawLine("", dstHandT, dstHandT + forward, Color.yellow);

            // sourceRot and sourceRot2 are the target orientations of the first and second thumb
            // segments, built from the target joint positions with U as up.
            Quaternion sourceRot = QuaternionExtensions.LookRotation(forward, U);
            forward = Vector3.Normalize(localThumbIP - localThumbMCP);
            Quaternion sourceRot2 = QuaternionExtensions.LookRotation(forward, U);

            // The thumb chain is put into its reference pose relative to the hand: each local
            // rotation is inverse(parent reference) * child reference, so the measured segment
            // direction starts from a known pose.
            Quaternion dstSourceHand = (dst.referencePose.GetRotation(data.hand, false)).Invert();
            dst.GetBoneEntity(data.thumb1).transform.SetLocalRotation(dstSourceHand * dst.referencePose.GetRotation(data.thumb1, false));
            dst.GetBoneEntity(data.thumb2).transform
                .SetLocalRotation((dst.referencePose.GetRotation(data.thumb1, false)).Invert() * dst.referencePose.GetRotation(data.thumb2, false));
            dst.GetBoneEntity(data.thumb3).transform
                .SetLocalRotation((dst.referencePose.GetRotation(data.thumb2, false)).Invert() * dst.referencePose.GetRotation(data.thumb3, false));

            // After the reset, these variables hold the actual destination joint positions rather
            // than targets.
            localThumbCMC = dst.GetBoneEntity(data.thumb1).transform.position;
            localThumbMCP = dst.GetBoneEntity(data.thumb2).transform.position;
            localThumbIP = dst.GetBoneEntity(data.thumb3).transform.position;

            if (debugDraw)
                EntitiesGizmo.DrawLine("", localThumbCMC, localThumbMCP, Color.red);
            
            forward = Vector3.Normalize(localThumbMCP - localThumbCMC);
            
            if (debugDraw)
                EntitiesGizmo.DrawLine("", dstHandT, dstHandT + forward, Color.cyan);

            // dstDelta turns the reference-pose segment orientation onto the target one;
            // pre-multiplying thumb1's world rotation applies it in world space, and when
            // reference and target already agree the delta is the identity.
            Quaternion dstLocalRot = QuaternionExtensions.LookRotation(forward, U);
            Quaternion dstDelta = sourceRot * (dstLocalRot.Invert());
            dstDelta = Quaternion.Normalize(dstDelta);
            dst.GetBoneEntity(data.thumb1).transform
                .SetWorldRotation(dstDelta * dst.GetBoneEntity(data.thumb1).transform.rotation);

            // The palm normal is computed again after thumb1 changed and serves as up for the
            // second segment.
            Vector3 dstThumbCMCB = dst.GetBoneEntity(data.thumb1).transform.position;
            Vector3 dstHandB = dst.GetBoneEntity(data.hand).transform.position;
            Vector3 dstLittleB = dst.GetBoneEntity(data.little).transform.position;
            Vector3 u = Vector3.Cross(Vector3.Normalize(dstLittleB - dstThumbCMCB), Vector3.Normalize(dstLittleB - dstHandB));
            u = Vector3.Normalize(u);

            // Restoring the saved local rotations puts thumb2 and thumb3 back where they were
            // before the reference reset, now hanging from the aligned thumb1.
            dst.GetBoneEntity(data.thumb2).transform.SetLocalRotation(startRot1);
            dst.GetBoneEntity(data.thumb3).transform.SetLocalRotation(startRot2);

            localThumbMCP = dst.GetBoneEntity(data.thumb2).transform.position;
            localThumbIP = dst.GetBoneEntity(data.thumb3).transform.position;

            // The second segment is aligned the same way; thumb3 keeps its restored local
            // rotation.
            Vector3 forward2 = Vector3.Normalize(localThumbIP - localThumbMCP);
            Quaternion dstLocalRot2 = QuaternionExtensions.LookRotation(forward2, u);
            Quaternion delta2 = sourceRot2 * (dstLocalRot2.Invert());
            delta2 = Quaternion.Normalize(delta2);
            dst.GetBoneEntity(data.thumb2).transform
                .SetWorldRotation(delta2 * dst.GetBoneEntity(data.thumb2).transform.rotation);

            return true;
        }

        /// <summary>
        /// Tilts the neck based on the neck extrusion and side shift angles, keeping the head's model rotation.
        /// </summary>
        private static void AdjustNeckLevel(HumanoidComponent dst, float sideShift, float extrusion)
        {
            Entity neckEntity = dst.GetBoneEntity(HumanBodyBone.Neck);
            Entity headEntity = dst.GetBoneEntity(HumanBodyBone.Head);
            Entity chestEntity = dst.GetBoneEntity(HumanBodyBone.Chest);

            // Only neck, head and chest are checked, but the body frame below also reads the hip
            // and both upper arm bones through the humanoid's properties.
            if (neckEntity == null || headEntity == null || chestEntity == null)
                return;

            // The head's model rotation is saved so the tilt bends only the neck and the head ends
            // up facing as before.
            Quaternion neckRot = neckEntity.transform.modelRotation;
            Quaternion headRot = headEntity.transform.modelRotation;

            // Body frame: up from hips to chest, right from left to right upper arm, forward as
            // their cross product.
            Vector3 up = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            Vector3 right = Vector3.Normalize(dst.rightupperarm.entity.transform.position -
                                              dst.leftupperarm.entity.transform.position);
            Vector3 fwd = Vector3.Cross(up, right);

            // Degrees to radians for Quaternion.CreateFromAxisAngle; e.g. 10 degrees becomes about
            // 0.1745.
            float extrusionAngle = 0.0174532924f * extrusion;
            float sideShiftAngle = 0.0174532924f * sideShift;

            Quaternion extrusionQ = Quaternion.CreateFromAxisAngle(right, extrusionAngle);
            Quaternion sideShiftQ = Quaternion.CreateFromAxisAngle(fwd, sideShiftAngle);

            // With the side shift at zero, as Run passes it, sideShiftQ is the identity and only
            // the extrusion remains.
            extrusionQ = extrusionQ * sideShiftQ;
            neckRot = extrusionQ * neckRot;

            neckEntity.transform.SetModelRotation(neckRot);
            // Bones between neck and head pick up the tilted neck here, so the head's saved model
            // rotation is then set against them.
            PropagateWorldRotationChange(neckEntity.transform, headEntity.transform);
            headEntity.transform.SetModelRotation(headRot);
        }

        /// <summary>
        /// Aligns the shoulder relative to the chest based on the shoulder level and extrusion angles, keeping the
        /// upper arm's model rotation.
        /// </summary>
        private static void AdjustShoulderLevel(HumanoidComponent dst, bool isLeft, float level, float extrusion)
        {
            Entity shoulderEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftShoulder : HumanBodyBone.RightShoulder);
            Entity upperArmEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftUpperArm : HumanBodyBone.RightUpperArm);
            Entity chestEntity = dst.GetBoneEntity(HumanBodyBone.Chest);

            if (shoulderEntity == null || upperArmEntity == null || chestEntity == null)
                return;

            // Shoulder and upper arm model rotations are read before any change; only the upper
            // arm's is restored at the end.
            Quaternion shoulderRot = shoulderEntity.transform.modelRotation;
            Quaternion upperArmRot = upperArmEntity.transform.modelRotation;

            Vector3 up = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            Vector3 right = Vector3.Normalize(dst.rightupperarm.entity.transform.position -
                                              dst.leftupperarm.entity.transform.position);
            Vector3 fwd = Vector3.Cross(up, right);

            float extrusionAngle = 0.0174532924f * extrusion;
            float levelAngle = 0.0174532924f * level;

            // Signs flip between sides so both shoulders move symmetrically: a level of 10 degrees
            // turns the left shoulder -10 and the right +10 degrees about the forward axis.
            Quaternion extrusionQ = Quaternion.CreateFromAxisAngle(up, isLeft ? extrusionAngle : -extrusionAngle);
            Quaternion levelQ = Quaternion.CreateFromAxisAngle(fwd, isLeft ? -levelAngle : levelAngle);

            // Pre-multiplying extrusionQ * levelQ onto the shoulder applies the level rotation
            // first and the extrusion second, both about world-space body axes.
            extrusionQ = extrusionQ * levelQ;
            shoulderRot = extrusionQ * shoulderRot;

            shoulderEntity.transform.SetModelRotation(shoulderRot);
            // Children must be refreshed before the upper arm's model rotation is restored, or the
            // upper arm would be set against a stale shoulder.
            PropagateWorldRotationChange(shoulderEntity.transform, upperArmEntity.transform);
            upperArmEntity.transform.SetModelRotation(upperArmRot);
        }

        /// <summary>
        /// Aligns the upper arm relatively to the body chest based on the arm spread and preroll angles.
        /// </summary>
        private static void AdjustArmLevel(HumanoidComponent dst, bool isLeft, float spread, float preroll)
        {
            Entity upperArmEntity = dst.GetBoneEntity(isLeft ? HumanBodyBone.LeftUpperArm : HumanBodyBone.RightUpperArm);
            Entity chestEntity = dst.GetBoneEntity(HumanBodyBone.Chest);
            
            if (upperArmEntity == null || chestEntity == null)
                return;

            // Only the upper arm is read and rewritten here; no child model rotation is saved or
            // restored.
            Quaternion upperArmRot = upperArmEntity.transform.modelRotation;

           
            Vector3 up = Vector3.Normalize(dst.chest.entity.transform.position - dst.hip.entity.transform.position);
            Vector3 right = Vector3.Normalize(dst.rightupperarm.entity.transform.position -
                                              dst.leftupperarm.entity.transform.position);
            Vector3 fwd = Vector3.Cross(up, right);


            Vector3 handAxis;

            // handAxis points from the lower arm back to the upper arm, so the preroll twists the
            // upper arm about its own length.
            if (isLeft)
                handAxis = Vector3.Normalize(
                    dst.leftupperarm.entity.transform.position - dst.leftlowerarm.entity.transform.position);
            else handAxis = Vector3.Normalize(
                dst.rightupperarm.entity.transform.position - dst.rightlowerarm.entity.transform.position);


            float spreadAngle = 0.0174532924f * spread;
            float prerollAngle = 0.0174532924f * preroll;

            // Side-dependent signs mirror both offsets: a spread of 5 degrees turns the left arm
            // +5 and the right arm -5 degrees about the body's forward axis.
            Quaternion prerollQ = Quaternion.CreateFromAxisAngle(handAxis, isLeft ? prerollAngle : -prerollAngle);

            Quaternion spreadQ = Quaternion.CreateFromAxisAngle(fwd, isLeft ? spreadAngle : -spreadAngle);

            prerollQ = prerollQ * spreadQ;
            upperArmRot = prerollQ * upperArmRot;
            // Preroll is applied after the spread, since prerollQ is the outer factor of the
            // product.
            upperArmEntity.transform.SetModelRotation(upperArmRot);
        }


        public override Boolean SetComponentReference(int index, String componentpath, String animatablekey)
        {
            // Slot 0 is the constrained humanoid, kept by the base class.
            if (index == 0)
                return base.SetComponentReference(index, componentpath, animatablekey);
            else if (index == 1)
            {
                // Slot 1 only stores the path and key; the humanoid is looked up later through
                // GetReferencedComponent in Execute.
                sourceComponent.componentPath = componentpath;
                sourceComponent.animatableKey = animatablekey;
                return true;
            }
            // Any other index is logged and rejected with false.
            _logger.Information($"Index '{index}' is out of bounds");
            return false;
        }

        public override Boolean GetComponentReference(int index, out String componentpath, out String animatablekey)
        {
            // Slot 0 is answered by the base class, which holds the constrained reference.
            if (index == 0)
                return base.GetComponentReference(index, out componentpath, out animatablekey);

            if (index == 1)
            {
                componentpath = sourceComponent.componentPath;
                animatablekey = sourceComponent.animatableKey;
                return true;
            }

            _logger.Information($"Index '{index}' is out of bounds");
            // Out parameters must be assigned on every path, so a rejected index yields nulls.
            componentpath = null;
            animatablekey = null;
            return false;
        }

        public override BaseConstraint Copy()
        {
            // The base copy is cast back to this type, and its source reference is replaced by the
            // object returned from sourceComponent.Copy() rather than this instance's reference.
            var constraint = base.Copy() as HumanoidRetargetingConstraint;
            constraint.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<HumanoidComponent>;
            return constraint;
        }

        #region Spine Retarget

        /// <summary>
        /// Retarget spine bones.
        /// </summary>
        /// <remarks>
        /// Call before arm, hand, foot retargetting!
        /// </remarks>
        private static void RetargetSpine(HumanoidComponent target, HumanoidComponent source,
            RetargetedSkinConfigurationsComponent.RetargetingConfigurations config)
        {
            // Counts the bones present among the HumanBodyBone values 1 to 4 on each rig.
            var numberOfBonesTarget = CalculateNumberOfSpineBones(target);
            var numberOfBonesSource = CalculateNumberOfSpineBones(source);

            // Equal counts map bone to bone through Retarget over the SPINE chain; a target with
            // more of these bones than the source falls through both branches and is left
            // unchanged.
            if (numberOfBonesSource == numberOfBonesTarget)
            {
                HumanBodyBone[] spineBones = HumanBodyChainEnumerator.ChainToArray(HumanBodyChainEnumerator.Chain.SPINE);
                for (int i = 0; i < spineBones.Length; i++)
                {
                    Retarget(spineBones[i], target, source, config);
                }
            }
            else if (numberOfBonesTarget < numberOfBonesSource)
            {
                // Arrays sized to each rig's bone count receive the packed per-bone lengths.
                var distributedBones = new float[numberOfBonesTarget];
                var distributedBonesSource = new float[numberOfBonesSource];

                var totalDistance = CalculateSpineBonesLength(target, distributedBones);
                var totalDistanceSource = CalculateSpineBonesLength(source, distributedBonesSource);
                // The hips are retargeted first so the blended bones below are placed against a
                // retargeted hip.
                Retarget(HumanBodyBone.Hips, target, source, config);

                var currentlistIndex = 0;

                // Target bones are walked in enum order; currentlistIndex counts only the present
                // ones, so it indexes the packed length arrays.
                for (int i = 1; i <= 4; i++)
                {
                    HumanBodyBone current = (HumanBodyBone)i;
                    Entity currentSpineBoneEntity = target.GetBoneEntity(current);
                    if (currentSpineBoneEntity == null)
                        continue;


                    // Example: at index 0, target length 0.15, source length 0.10 and next source
                    // length 0.10 give a weight of 0.5; a shorter target bone clamps to 0 before
                    // the index term is added.
                    var dif = (distributedBones[currentlistIndex] - distributedBonesSource[currentlistIndex]);
                    float normalizedInv =
                        (dif) /
                        distributedBonesSource[
                            currentlistIndex +
                            1]; //Less is better: Take current spine scale into account and normalize: relative to next bone length
                    if (normalizedInv < 0)
                        normalizedInv = 0;
                    // The added index term grows by a third per present bone, e.g. 0.667 at index
                    // 2.
                    normalizedInv +=
                        (currentlistIndex / 3f); // Fine tuning for chest alignment which is more important.

                    // Blends the rotations of this source bone and the next source bone onto the
                    // current target bone.
                    RetargetBlend2(current,
                        current + 1, normalizedInv, target, source, config.Mirror);
                    currentlistIndex++;
                }
            }
        }

        /// <summary>
        /// Calculates the distance between the start position of the spine bone and its child. Also caches
        /// the data into a span.
        /// </summary>
        /// <returns>
        /// The overall distance of the cumulative spine bones.
        /// </returns>
        /// <param name="humanoid">The humanoid to evaluate.</param>
        /// <param name="boneLengths">Caching span.</param>
        private static float CalculateSpineBonesLength(HumanoidComponent humanoid, Span<float> boneLengths)
        {
            float totalLength = 0f;
            int index = 0;


            // Same HumanBodyBone values 1 to 4 as CalculateNumberOfSpineBones, so the count there
            // sizes the span needed here.
            for (int i = 1; i <= 4; i++)
            {
                HumanBodyBone current = (HumanBodyBone)i;

                Entity spineBoneEntity = humanoid.GetBoneEntity(current);

                if (spineBoneEntity == null)
                    continue;


                // A bone's length is its offset from its parent, taken from localPosition; missing
                // bones leave no gap in the span.
                float length = spineBoneEntity.transform.localPosition.Length();
                boneLengths[index] = length;
                totalLength += length;
                index++;
            }

            return totalLength;
        }

        /// <summary>
        /// Calculates the number of spine bones defined on a humanoid entity.
        /// </summary>
        /// <param name="humanoid">The entity to evaluate</param>
        private static int CalculateNumberOfSpineBones(HumanoidComponent humanoid)
        {
            int result = 0;
            // Each present bone among the values 1 to 4 adds one, so the result lies between 0 and
            // 4.
            for (int i = 1; i <= 4; i++)
            {
                HumanBodyBone current = (HumanBodyBone)i;
                result += humanoid.GetBoneEntity(current) != null ? 1 : 0;
            }

            return result;
        }

        #endregion

        #region BlendFactor Retargetting Approach

        /// <summary>
        /// Blended retargetting approach by taking world space rotation angle relative to the model
        /// rotation and hip orientation (reference pose) of a bone and its child.
        /// </summary>
        private static void RetargetBlend2(HumanBodyBone bone, HumanBodyBone bone2, float weight, HumanoidComponent dst,
            HumanoidComponent source, bool mirror)
        {
            // The destination is the (mirrored) first bone; rotations are read from both source
            // bones.
            HumanBodyBone humanBodyBone = mirror ? HumanBodyBoneUtils.GetMirrorBone(bone) : bone;
            HumanBodyBone skinBodyBone = mirror ? HumanBodyBoneUtils.GetMirrorBone(bone2) : bone2;

            Entity dstEntity = dst.GetBoneEntity(humanBodyBone);
            Entity srcEntity = source.GetBoneEntity(bone);
            Entity srcSkinEntity = source.GetBoneEntity(bone2);

            // A missing bone on either side, or a destination without a root, leaves the
            // destination untouched.
            if (dstEntity == null || srcEntity == null || srcSkinEntity == null)
                return;

            if (dstEntity.root == null)
                return;

            // Same half-turn quaternion about X as in Retarget, used to reflect rotations across
            // the YZ plane.
            Vector3 right = Vector3.UnitX;
            var mirrorQ = new Quaternion(right.X, right.Y, right.Z, 0);
            mirrorQ = Quaternion.Normalize(mirrorQ);


            // rotation1 is built exactly as in Retarget, from the first source bone.
            Quaternion leftInv = (Quaternion.Inverse(source.referencePose.GetRotation(humanBodyBone, false)) *
                                  dst.referencePose.GetRotation(humanBodyBone, false));
            Quaternion workingRotation =
                Quaternion.Inverse(source.referencePose.GetRotation(bone, false)) * srcEntity.transform.modelRotation;

            if (mirror)
            {
                workingRotation = mirrorQ * workingRotation * mirrorQ;
            }

            // Combine
            workingRotation = (source.referencePose.GetRotation(humanBodyBone, false) * workingRotation);
            Quaternion rotation1 = (dstEntity.root.transform.rotation * workingRotation) * leftInv;

            // rotation2 maps the second source bone's rotation onto the destination bone: leftInv2
            // pairs the source reference of the second bone with the destination reference of the
            // first.
            Quaternion leftInv2 = (Quaternion.Inverse(source.referencePose.GetRotation(skinBodyBone, false)) *
                                   dst.referencePose.GetRotation(humanBodyBone, false));
            Quaternion workingRotation2 = (Quaternion.Inverse(source.referencePose.GetRotation(bone2, false)) *
                                           srcSkinEntity.transform.modelRotation);

            if (mirror)
            {
                workingRotation2 = mirrorQ * workingRotation2 * mirrorQ;
            }

            // Combine new rotation since worldState 
            workingRotation2 = (source.referencePose.GetRotation(skinBodyBone, false) * workingRotation2);
            Quaternion rotation2 = (dstEntity.root.transform.rotation * workingRotation2) * leftInv2;

            // Blend rotation based on relative angle to source reference pose (normalized angle value).
            dstEntity.transform.rotation = rotation1 + rotation2 * weight;
            // The blend written just before is a component-wise quaternion sum, normalized here:
            // weight 0 keeps rotation1, larger weights pull the result further toward rotation2,
            // and normalizing turns the sum back into a unit rotation.
            dstEntity.transform.rotation = Quaternion.Normalize(dstEntity.transform.rotation);
        }

        #endregion
    }
}
