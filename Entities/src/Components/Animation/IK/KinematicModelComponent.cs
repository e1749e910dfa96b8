/*
 * Drives an inverse-kinematics joint chain for an entity and blends its output with the animated
 * skeleton. Joints are built from a transform hierarchy, either everything under a root or a
 * humanoid's hips out to feet, hands and neck, and indexed by transform in _jointsRemap, so every
 * setter resolves a transform through that map before writing into the joint array. Callers set
 * targets, stiffness and limits, call Solve, and ApplyTransformations then writes results
 * according to InputControlWeight, whose integer parity selects rig or skeleton and whose
 * fractional part blends between them. DoTransition, ProcessRequestedTransition and UpdateBlend
 * move that weight over time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Entities.Components;
using EntityMathematics;
using EntityMathematics.Extensions;
using Entities.Helper.IK;
using Entities.Persistence;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using MessagePack;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.Animation.IK
{
    [MessagePackObject]
    public class KinematicModelComponent : EntityComponent, IGizmoPassHandler
    {
        /// <summary>
        /// Tolerance for treating the fractional part of InputControlWeight as zero or as one.
        /// </summary>
        private const float EPS = 1e-5f;
        /// <summary>
        /// Draw indexes this by the integer value of KinematicModelInput, so its order must follow
        /// that enum's declaration.
        /// </summary>
        private static readonly string[] s_kinematicModelInputNames = { "IK", "FK", "IK => FK", "FK => IK" };

        /// <summary>
        /// Maps each joint's transform to its index in _joints; PrepareRemap rebuilds it whenever
        /// _joints is replaced.
        /// </summary>
        [IgnoreMember]
        private readonly Dictionary<ITransform, int>
            _jointsRemap = new Dictionary<ITransform, int>(); // faster way to handle the model

        /// <summary>
        /// Weight the current blend ends on, one above the floor of the weight when the blend was
        /// set up; UpdateBlend interpolates from this value minus one.
        /// </summary>
        [IgnoreMember]
        private float _inputBlendWeightStart = 0f;

        /// <summary>
        /// True while a blend is advancing in UpdateBlend.
        /// </summary>
        [IgnoreMember]
        private bool _isTransition = false;

        /// <summary>
        /// Set when a return to the rig was asked for; the blend does not advance until
        /// ProcessRequestedTransition starts it.
        /// </summary>
        [IgnoreMember]
        private bool _isTransitionIKRequested = false;


        /// <summary>
        /// Elapsed blend time, in the units of dt passed to UpdateBlend.
        /// </summary>
        [IgnoreMember]
        private float _blendTime = 0f;

        [IgnoreMember]
        private float _blendDuration = 0f;

        /// <summary>
        /// An even integer part selects the rig and an odd one the skeleton, while a fraction
        /// blends toward the next integer; e.g. 0 is rig, 0.5 is a rig-to-skeleton blend with
        /// fraction 0.5, 1 is skeleton, 2 is rig again.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Input Control Weight")]
        [AnimationTarget("InputControlWeight", true)]
        public float InputControlWeight { get; private set; } = 0f; // Animated

        [IgnoreMember]
        [ExposedProperty("Show Debug")]
        public bool ShowDebug { get; set; } = false;


        [ExposedProperty("Inverse Kinematic Parameters")]
        [Key("InverseKinematicParameters")]
        private readonly KinematicParameters _parameters;


        /// <summary>
        /// Null after the serialization constructor until Initialize runs.
        /// </summary>
        [IgnoreMember] private KinematicJoint[] _joints;


        /// <summary>
        /// Builds joints from the whole hierarchy under root, then the remap that all setters
        /// depend on.
        /// </summary>
        public KinematicModelComponent(ITransform root)
        {
            _joints = InverseKinematicSolver.BuildJointHierarchy(root);

            PrepareRemap();

            _parameters = new KinematicParameters();
        }

        /// <summary>
        /// Leaves _joints null, so IsEmpty is true and joint methods need Initialize first.
        /// </summary>
        [SerializationConstructor]
        private KinematicModelComponent() { }

        public KinematicModelComponent(NewtonComponent newton)
        {
            // _parameters must exist before Initialize, which writes iteration and tolerance
            // values into it.
            _parameters = new KinematicParameters();
            Initialize(newton);
        }

        [IgnoreMember]
        public override string FriendlyName => "Kinematic Model";


        [IgnoreMember]
        public bool IsEmpty => _joints == null || _joints.Length == 0;

        /// <summary>
        /// For a negative integer part the C# remainder is negative, so neither this nor
        /// IsSkeletonInput holds.
        /// </summary>
        public bool IsControlRigInput() => MathF.Floor(InputControlWeight) % 2f == 0f;
        public bool IsSkeletonInput() => MathF.Floor(InputControlWeight) % 2f == 1f;

        /// <summary>
        /// Also true while a rig request waits, even though the weight is not moving yet.
        /// </summary>
        public bool IsTransition() => (_isTransitionIKRequested || _isTransition) ||
                                      (InputControlWeight - MathF.Floor(InputControlWeight) > EPS);

        public bool IsTransitionRequested() => _isTransitionIKRequested;

        public KinematicModelInput ExtractKinematicModelInput(out float fraction) =>
            ExtractKinematicModelInput(out fraction, InputControlWeight);

        /// <summary>
        /// Example: 1.4 gives TRANSIT_SKEL_TO_RIG with fraction 0.4; 2.0 gives CONTROL_RIG; for
        /// 0.999995, one minus the fraction is below EPS, so it rounds up to BASE_SKELETON with
        /// fraction 0.
        /// </summary>
        public KinematicModelInput ExtractKinematicModelInput(out float fraction, float weight)
        {
            var intWeight = (int)MathF.Floor(weight) % 2;
            fraction = weight - MathF.Floor(weight);

            if ((1f - fraction) < EPS)
            {
                // assume that reaching breakeven means next input
                intWeight =
                    (intWeight + 1) % 2; // we cannot assume here the order of rig and skeleton first, but probably will in the future
                fraction = 0f;
            }

            var inputState = KinematicModelInput.CONTROL_RIG;

            if (intWeight == 1 && fraction > EPS)
                inputState = KinematicModelInput.TRANSIT_SKEL_TO_RIG;
            else if (intWeight == 1)
                inputState = KinematicModelInput.BASE_SKELETON;
            else if (fraction > EPS)
                inputState = KinematicModelInput.TRANSIT_RIG_TO_SKEL;

            return inputState;
        }

        /// <summary>
        /// Example: at weight 0, DoTransition(true, 0.5) starts a blend ending at 1; from 1,
        /// DoTransition(false, 0.5) only records a request ending at 2, so the weight only rises
        /// and its parity marks the state.
        /// </summary>
        public void DoTransition(bool toSkeleton, float blendDuration)
        {
            // A rig request that has not started yet is cancelled when the skeleton is asked for
            // again, so the IsTransition check below does not block this call.
            if (!_isTransition && _isTransitionIKRequested && toSkeleton)
                _isTransitionIKRequested = false;

            // Ignores calls during any blend or pending request, including a fractional weight set
            // directly.
            if (IsTransition()) return;

            // Nothing happens when the current input already matches the requested side.
            if (!(IsSkeletonInput() == toSkeleton))
            {
                // works but pretty hard coded
                if (toSkeleton) // transit
                {
                    _isTransition = true;
                    _inputBlendWeightStart = MathF.Floor(InputControlWeight) + 1f;
                    _blendTime = 0f;
                    _blendDuration = blendDuration;
                }
                else
                {
                    // transit request
                    _isTransitionIKRequested = true;
                    _inputBlendWeightStart = MathF.Floor(InputControlWeight) + 1f;
                    _blendTime = 0f;
                    _blendDuration = blendDuration;
                }
            }
        }

        public void SetInputControlWeight(float weight)
        {
            InputControlWeight = weight;
        }

        public void SetDebugStep(int debugStep)
        {
            _parameters.DebugBreakStep = debugStep;
        }


        public void SetMaximumFabrikIterations(int count)
        {
            _parameters.MaximumFabrikIterations = count;
        }

        /// <summary>
        /// Every bone looked up here must lie in the chain built from hips to the five end
        /// effectors; otherwise IndexOf returns -1 and indexing _joints throws.
        /// </summary>
        public void Initialize(NewtonComponent newton)
        {
            var h = newton.humanoidComponent;
            var hips = h.hip.entity.transform;
            ITransform[] endEffectors =
            {
                h.leftfoot.entity.transform, h.rightfoot.entity.transform, 
                h.lefthand.entity.transform, h.righthand.entity.transform,
                h.neck.entity.transform
            };
            
            _joints = InverseKinematicSolver.BuildJointHierarchy(hips, endEffectors);
            PrepareRemap();

            int hipsIndex = IndexOf(h.hip.entity.transform);
            int spineIndex = IndexOf(h.spine.entity.transform);
            int spine1Index = IndexOf(h.spine2.entity.transform);
            int spine2Index = IndexOf(h.spine3.entity.transform);
            int chestIndex = IndexOf(h.chest.entity.transform);
            int rightShoulderIndex = IndexOf(h.rightshoulder.entity.transform);
            int leftShoulderIndex = IndexOf(h.leftshoulder.entity.transform);

            // Hips, spine and spine2 form group 1, spine3 and chest group 2; hip rotation is left
            // unsolved.
            _joints[hipsIndex].SpineGroup = 1;
            _joints[hipsIndex].solveRotation = false;

            // predefined stiffness gradient and group
            _joints[spineIndex].SpineGroup = 1;
            _joints[spineIndex].referenceRotation = NumericsExtension.Euler(0f, 0f, 180f);
            _joints[spine1Index].SpineGroup = 1;
            _joints[spine2Index].SpineGroup = 2;
            _joints[chestIndex].SpineGroup = 2;

            // Shoulders get stiffness 0.05; other joints keep what BuildJointHierarchy gave them.
            _joints[rightShoulderIndex].Stiffness = 0.05f;
            _joints[leftShoulderIndex].Stiffness = 0.05f;

            _parameters.MaximumFabrikIterations = 12;
            _parameters.FabrikErrorTolerance = 0f;

            // set hard-coded limits -> could be more sensible
            float shoulderUpwardLimit = 60f;
            float shoulderForwardLimit = 45f;
            float shoulderBackwardLimit = 30f;
            
            Vector3 axisLimit = new Vector3(-15f, -15f, -15f);
            Vector3 axisLimitInverse = new Vector3(15f, 15f, 15f);
            
            // shoulder is inverted on left hand side, but up is down
            _joints[leftShoulderIndex].RotationLimit = 
                new CharacterJointLimit(NumericsExtension.Euler(0f, 15f, 90f), 
                    new Vector3(-shoulderBackwardLimit, -5f, 0f), new Vector3(shoulderForwardLimit, shoulderUpwardLimit, 0f), Helper.AzimuthRotation.RollAxis.Z_FORWARD);
            _joints[rightShoulderIndex].RotationLimit = 
                new CharacterJointLimit(NumericsExtension.Euler(0f, -15f, -90f), 
                    new Vector3(-shoulderBackwardLimit, -shoulderUpwardLimit, 0f), new Vector3(shoulderForwardLimit, 5f, 0f), Helper.AzimuthRotation.RollAxis.Z_FORWARD);
                    
            // limit everything in spine to small change
            _joints[chestIndex].RotationLimit = new CharacterJointLimit(Quaternion.Identity, new Vector3(-5f, -5f, 0f), new Vector3(5f, 5f, 0f), Helper.AzimuthRotation.RollAxis.Z_FORWARD);
            // Chest moves at most 5 on x and y; the three spine joints get 15 each way on all
            // axes, the lowest one around the same 180 roll set as its reference rotation.
            _joints[spine2Index].RotationLimit = new CharacterJointLimit(Quaternion.Identity, axisLimit, axisLimitInverse, Helper.AzimuthRotation.RollAxis.Z_FORWARD);
            _joints[spine1Index].RotationLimit = new CharacterJointLimit(Quaternion.Identity, axisLimit, axisLimitInverse, Helper.AzimuthRotation.RollAxis.Z_FORWARD);
            _joints[spineIndex].RotationLimit = new CharacterJointLimit(NumericsExtension.Euler(0f, 0f, 180f), axisLimit, axisLimitInverse, Helper.AzimuthRotation.RollAxis.Z_FORWARD);

            // Elbows and knees are hinges about z with opposite ranges per side: left elbow and
            // right knee -165 to 0, right elbow and left knee 0 to 165.
            _joints[IndexOf(h.leftlowerarm.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, -165f, 0f);
            _joints[IndexOf(h.rightlowerarm.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, 0f, 165f);

            _joints[IndexOf(h.leftlowerleg.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, 0f, 165f);
            _joints[IndexOf(h.rightlowerleg.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, -165f, 0f);

        }


        public void SetTargetPosition(ITransform transform, Vector3 position, bool solve = true)
        {
            // Transforms not in the model are ignored without error, here and in the other
            // setters.
            if (TryGetIndexOf(transform, out var index))
            {
                _joints[index].targetPosition = position;
                _joints[index].solvePosition = solve;
            }
        }

        public void SetTargetRotation(ITransform transform, bool solve = true)
        {
            if (TryGetIndexOf(transform, out var index))
            {
                // The target is the transform's current world rotation, so the transform must
                // already be where the target should be.
                _joints[index].targetRotation = transform.GetWorldRotation();
                _joints[index].solveRotation = solve;
            }
        }
        
        /// <summary>
        /// Runs a limp solve on the chain at once instead of storing a target, and only when
        /// doPreAim is set; the transform is not checked against the remap.
        /// </summary>
        public void SetPreAimChain(ITransform transform, Vector3 target, Vector3 localPole)
        {
            if (_parameters.doPreAim)
            {
                // main pre aim
                InverseKinematicSolver.LimpSolve(_joints, IndexOf(transform), target, localPole);
            }
        }


        public void SetTargetPositionAndRotation(ITransform transform, Vector3 position, Quaternion rotation,
            bool solvePosition = true, bool solveRotation = true)
        {
            if (TryGetIndexOf(transform, out var index))
            {
                ref KinematicJoint entry = ref _joints[index];
                entry.targetPosition = position;
                entry.solvePosition = solvePosition;
                entry.targetRotation = rotation;
                entry.solveRotation = solveRotation;
            }
        }

        public void SetStiffness(ITransform transform, float stiffnessValue)
        {
            if (TryGetIndexOf(transform, out var index))
            {
                _joints[index].Stiffness = stiffnessValue;
            }
        }

        public void SetRotationLimit(ITransform transform, IRotationLimit rotationLimit)
        {
            if (TryGetIndexOf(transform, out var index))
            {
                _joints[index].RotationLimit = rotationLimit;
            }
        }

        /// <summary>
        /// Needs _joints to be built, which it is not after the serialization constructor alone.
        /// </summary>
        public void SnapRigToSkeleton()
        {
            //  reset transform before solving IK
            for (int i = 0; i < _joints.Length; i++)
            {
                _joints[i].ResetTransform();
                _joints[i].ResetPin();
            }
        }


        public void Solve()
        {
            // A false result becomes an exception; IsEmpty reports the no-joint case beforehand.
            if (!InverseKinematicSolver.TryRunWithParameters(_joints, _parameters))
            {
                throw new Exception("Not enough joints or non at all.");
            }
        }

        /// <summary>
        /// With a zero duration the first call completes the blend, because the threshold test
        /// passes before any division. Example: target 1, duration 0.5, after 0.25 the weight is 0
        /// plus Smooth01(0.5).
        /// </summary>
        public void UpdateBlend(float dt)
        {
            // Does nothing while a rig request waits for ProcessRequestedTransition.
            if (IsTransition() && !_isTransitionIKRequested)
            {
                _blendTime += dt;
                if (_blendTime >= _blendDuration - EPS)
                {
                    // Snaps to the exact integer so no fractional remainder keeps IsTransition
                    // true.
                    InputControlWeight = _inputBlendWeightStart;
                    _isTransition = false;
                }
                else
                {
                    InputControlWeight = _inputBlendWeightStart - 1f + Mathf.Smooth01(_blendTime / _blendDuration);
                }
            }
        }

        /// <summary>
        /// Turns a pending rig request into a running blend; if joint 0 lies more than about 0.2
        /// from estimatedHips (squared distance above 0.04) the requested duration is doubled, e.g.
        /// 0.3 apart turns 0.5 into 1.0.
        /// </summary>
        internal void ProcessRequestedTransition(Vector3 estimatedHips)
        {
            if (_isTransitionIKRequested)
            {
                _isTransitionIKRequested = false;
                _isTransition = true;
                _blendTime = 0f;

                var distanceSqr = Vector3.DistanceSquared(_joints[0].transform.GetWorldPosition(), estimatedHips);

                _blendDuration = distanceSqr > 0.040000003f ? 2f * _blendDuration : _blendDuration;
            }
        }

        public void ApplyTransformations()
        {
            // A weight within EPS below an integer already counts as the next input here.
            var inputState = ExtractKinematicModelInput(out var fraction, InputControlWeight);

            switch (inputState) // first input, then control! solved to a transit
            {
                case KinematicModelInput.CONTROL_RIG:
                    InverseKinematicSolver.ApplyTransformation(_joints);
                    break;

                case KinematicModelInput.TRANSIT_RIG_TO_SKEL: // relative transform on joints
                    InverseKinematicSolver.ApplyRelativeTransformation(_joints, fraction);
                    break;

                case KinematicModelInput.TRANSIT_SKEL_TO_RIG: // absolute transform on joint
                    InverseKinematicSolver.ApplyTransformation(_joints, fraction);
                    break;

                // Skeleton input writes no joint output.
                case KinematicModelInput.BASE_SKELETON:
                    break;
            }
        }


        public void Draw(Color color = default)
        {
            InverseKinematicSolver.DrawHierachy(_joints, color);
            var inputState = ExtractKinematicModelInput(out var fraction, InputControlWeight);
            // The label sits one unit above joint 0.
            var textPosition = _joints[0].transform.GetWorldPosition() + 1f * Vector3.UnitY;
            var inputStateName = s_kinematicModelInputNames[(int)inputState];
            EntitiesGizmo.DrawText("",textPosition, $"{inputStateName} [{InputControlWeight:0.0}], blend {_blendTime:0.0}/{_blendDuration:0.0}");
        }

        public void OnGizmoDraw(bool entityIsSelected)
        {
            if (ShowDebug)
            {
                Draw();
            }
        }

        /// <summary>
        /// Dictionary.Add throws if two joints share a transform.
        /// </summary>
        private void PrepareRemap()
        {
            _jointsRemap.Clear();
            for (int i = 0; i < _joints.Length; i++)
            {
                _jointsRemap.Add(_joints[i].transform, i);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int IndexOf(ITransform transform)
        {
            // -1 marks a transform outside the model; Initialize and SetPreAimChain use the result
            // directly.
            return _jointsRemap.TryGetValue(transform, out int index) ? index : -1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool TryGetIndexOf(ITransform transform, out int index)
        {
            return _jointsRemap.TryGetValue(transform, out index);
        }
    }
}
