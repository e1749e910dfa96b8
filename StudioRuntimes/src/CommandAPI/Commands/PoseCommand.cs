/*
 * Answers the "pose" command with a humanoid's bone layout, its live bone rotations or its
 * reference pose, packed as a flat object array in the response parameters. ExecuteCommand parses
 * the input and picks a visible actor by name, or the first one if no name is given. That actor
 * needs a humanoid component, and the first request for each humanoid guid creates a
 * PoseSubscriptionManager and a pose buffer for it. All three Generate methods walk the bones from
 * Spine up to LastBone with the same IsBoneUsed filter, so their arrays follow the same bone order
 * that GetNumberOfJointUsed counts. The cached managers live until Dispose, which disposes all of
 * them and forgets them.
 */
using EntityMathematics.Extensions;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class PoseCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "pose";

        private readonly StudioScene _scene;
        /// <summary>
        /// Keyed by humanoid guid. The tuple is a value type, so ExecuteCommand edits a local copy
        /// and must write it back after a motion request replaces storagePose.
        /// </summary>
        private readonly Dictionary<Guid, (PoseSubscriptionManager manager, HumanBodyPose storagePose)> _poseSubscriptions = new();

        public PoseCommand(StudioScene scene)
        {
            _scene = scene;
        }
        
        /// <summary>
        /// Used without a scene: it sets the inherited testWorld, which ExecuteCommand reads only
        /// when _scene is null.
        /// </summary>
        public PoseCommand(Entities.Persistence.World world)
        {
            testWorld = world;
        }



        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            ResponseMessage response;

            // A failed parse ends here with an OK code and the text "No Pose Input", not with the
            // parse code.
            var code = ConvertMessageToInput<CommandAPIPoseInput>(out var input, message);
            if (code != CommandApiResponseCodes.COMMAND_OK)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, "No Pose Input");
                return Task.FromResult(response);
            }

            var world = _scene?.world ?? testWorld;

            // An empty or whitespace name takes the first visible actor or character; otherwise
            // the first match for that name is used.
            var actor = string.IsNullOrWhiteSpace(input?.Name)
                ? world.GetVisibleActorsAndCharacters().FirstOrDefault()
                : world.GetVisibleActorsAndCharacters(input.Name).FirstOrDefault();

            if (actor == null)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.ACTOR_NOT_FOUND);
                return Task.FromResult(response);
            }

            if (actor.GetComponent<HumanoidComponent>() is not {} humanoid)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.HUMANOID_NOT_FOUND);
                return Task.FromResult(response);
            }

            // The first request for this humanoid creates its manager and an empty storage pose;
            // later requests reuse both.
            if (!_poseSubscriptions.TryGetValue(humanoid.guid, out var value))
            {
                value.manager = new PoseSubscriptionManager(world, humanoid);
                value.storagePose = new HumanBodyPose();
                _poseSubscriptions.Add(humanoid.guid, value);
            }

            // Start is called on every request, not only when the manager is created.
            value.manager.Start();

            // Motion needs at least one update from the manager; without one, NO_POSE_MOTION is
            // returned before any parameters are built.
            if (input.Mode == PoseInputMode.Motion && !value.manager.HasAnyUpdate)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.NO_POSE_MOTION);
                return Task.FromResult(response);
            }

            // Any mode other than the three handled values throws NotImplementedException here,
            // before the response is created.
            string modeText = input.Mode switch
            {
                PoseInputMode.Definition => "definition",
                PoseInputMode.Motion => "motion",
                PoseInputMode.Reference => "reference",
                _ => throw new NotImplementedException(),
            };

            response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, modeText);
            // Motion passes storagePose by ref, so the pose swap inside
            // GenerateMotionResponseParameters lands in the local tuple that is stored back below.
            response.parameters = input.Mode switch
            {
                PoseInputMode.Definition => GenerateDefinitionResponseParameters(humanoid),
                PoseInputMode.Motion => GenerateMotionResponseParameters(value.manager, ref value.storagePose, input.CoordSpace),
                PoseInputMode.Reference => GenerateReferenceResponseParameters(value.manager, value.storagePose, input.CoordSpace),
                _ => throw new NotImplementedException(),
            };
            // The swap handed the old pose to the manager; keep the one it handed back.
            _poseSubscriptions[humanoid.guid] = value;
            
            // Only set start time when we have valid pose data to send
            if (input.Mode == PoseInputMode.Motion)
            {
                // The start time is the raw Stopwatch tick count from GetTimestamp.
                response.SetStartTime(Stopwatch.GetTimestamp());
            }

            return Task.FromResult(response);
        }

        public override void Dispose()
        {
            // Disposes every cached manager, then clears the map, so a later request builds new
            // managers.
            foreach (var pair in _poseSubscriptions)
            {
                pair.Value.manager.Dispose();
            }
            _poseSubscriptions.Clear();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsBoneUsed(Entity boneEntity)
        {
            // A bone counts only if its entity exists and has a non-empty name.
            return boneEntity != null && !string.IsNullOrEmpty(boneEntity.name);
        }

        /// <summary>
        /// Returns how many bone joint is used.
        /// </summary>
        /// <param name="humanoid"></param>
        /// <returns></returns>
        private int GetNumberOfJointUsed(HumanoidComponent humanoid)
        {
            // if hip is not set, means this avatar has not been set
            if (humanoid.GetBoneEntity(HumanBodyBone.Hip) == null)
                return 0;

            // hip of the avatar is used, so plus 1
            var usedJoints = 1;

            // The hip only has to exist, while every other bone also needs a name. Non-hip bones
            // run from Spine up to, but not including, LastBone; for example, a hip plus 14 named
            // bones gives 15.
            for (var i = (int) HumanBodyBone.Spine; i < (int) HumanBodyBone.LastBone; i++)
            {
                var boneEntity = humanoid.GetBoneEntity((HumanBodyBone) i);
                if (IsBoneUsed(boneEntity))
                {
                    usedJoints++;
                }
            }

            return usedJoints;
        }

        private object[] GenerateDefinitionResponseParameters(HumanoidComponent humanoid)
        {
            // Zero means the hip is not set, so an empty array is returned.
            var usedJointCount = GetNumberOfJointUsed(humanoid);
            if (usedJointCount == 0)
                return Array.Empty<object>();

            // One name per used joint: the hip at index 0, then the other bones in enum order, the
            // same order the motion and reference arrays use.
            var parameters = new object[usedJointCount];

            var hip = humanoid.GetBoneEntity(HumanBodyBone.Hip);
            parameters[0] = hip.name;
            
            var index = 1;
            for (var i = (int) HumanBodyBone.Spine; i < (int) HumanBodyBone.LastBone; i++)
            {
                var boneEntity = humanoid.GetBoneEntity((HumanBodyBone) i);
                if (IsBoneUsed(boneEntity)) 
                {
                    // IsBoneUsed has already excluded a null entity here.
                    parameters[index] = boneEntity!.name;
                    index++;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Returns the hip's live position and rotation, then one rotation for each other used
        /// bone, read from the pose swapped out of the manager.
        /// </summary>
        private object[] GenerateMotionResponseParameters(PoseSubscriptionManager poseManager, ref HumanBodyPose storagePose, PoseCoordSpace coordSpace)
        {
            // Check if humanoid is still valid
            var humanoid = poseManager.Humanoid;
            // A missing humanoid gives an empty array, and the caller still sends its OK response.
            if (humanoid == null)
                return Array.Empty<object>();

            // Check if humanoid has any valid bones
            var usedJointCount = GetNumberOfJointUsed(humanoid);
            if (usedJointCount == 0)
                return Array.Empty<object>();

            // The hip takes two slots (position and rotation) and each other used bone takes one
            // rotation; 15 used joints give 2 + 14 = 16 entries.
            var current = 2 + (usedJointCount - 1);

            var parameters = new object[current];

            // Local and DeltaReference both read local rotations, and only Global reads world
            // rotations; the delta applies only to DeltaReference.
            var isLocal = coordSpace != PoseCoordSpace.Global;
            var isDelta = coordSpace == PoseCoordSpace.DeltaReference;

            System.Numerics.Quaternion tempQuaternion;

            // Start the (x, y, z, rx, ry, rz) from hip bone
            var hip = humanoid.GetBoneEntity(HumanBodyBone.Hip);
            // The hip position comes from the live transform in every coordinate space.
            parameters[0] = hip.transform.position;
            // Hip rotation is either local if isLocal is true or global
            tempQuaternion = isLocal ? hip.transform.localRotation : hip.transform.rotation;
            parameters[1] = tempQuaternion;

            // The swap runs after the hip is read, so the hip comes from the live transform while
            // every bone rotation below comes from the pose the manager hands back.
            poseManager.SwapPose(ref storagePose);

            // Start from 2 because x, y, z, rx, ry, rz(hip) is output already, i.e. index 0 and 1 is done.
            var index = 2;
            for (var i = (int) HumanBodyBone.Spine; i < (int) HumanBodyBone.LastBone; i++)
            {
                var boneEntity = humanoid.GetBoneEntity((HumanBodyBone) i);

                if (IsBoneUsed(boneEntity))
                {
                    // Check if delta reference mode is set and calculate the delta rotation,
                    // otherwise just output the current rotation.
                    if (isDelta)
                    {
                        var referenceRotation = humanoid.referencePose.GetRotation((HumanBodyBone) i, isLocal);
                        var poseRotation = storagePose.GetRotation((HumanBodyBone) i, isLocal);

                        var referenceReverseQuaternion = referenceRotation.Invert();

                        // The reference rotation is inverted and multiplied on the left of the
                        // current rotation, which gives the bone's rotation relative to its
                        // reference pose.
                        tempQuaternion = referenceReverseQuaternion * poseRotation;
                    }
                    else
                    {
                        tempQuaternion = storagePose.GetRotation((HumanBodyBone) i, isLocal);
                    }

                    parameters[index] = tempQuaternion;
                    index++;
                }
            }

            // Finished writing, return
            return parameters;
        }
        
        /// <summary>
        /// Describes the reference pose: hip position and rotation, then a local position and a
        /// reference rotation for each other used bone.
        /// </summary>
        private object[] GenerateReferenceResponseParameters(PoseSubscriptionManager poseManager, HumanBodyPose storagePose, PoseCoordSpace coordSpace)
        {
            // Check if humanoid is still valid
            var humanoid = poseManager.Humanoid;
            if (humanoid == null)
                return Array.Empty<object>();

            // Check if humanoid has any valid bones
            var usedJointCount = GetNumberOfJointUsed(humanoid);
            if (usedJointCount == 0)
                return Array.Empty<object>();

            // The hip takes two slots and each other used bone takes two (local position,
            // reference rotation); 15 used joints give 2 + 14 × 2 = 30 entries.
            var current = 2 + (usedJointCount - 1) * 2;

            var parameters = new object[current];

            var isLocal = coordSpace != PoseCoordSpace.Global;

            // Start the (x, y, z, rx, ry, rz) from hip bone
            parameters[0] = humanoid.referencePose.HipPosition;
            // Hip values come from the stored reference pose, not from the live transform.
            parameters[1] = humanoid.referencePose.GetRotation(HumanBodyBone.Hip, isLocal);

            var index = 2;
            for (var i = (int) HumanBodyBone.Spine; i < (int) HumanBodyBone.LastBone; i++)
            {
                var boneEntity = humanoid.GetBoneEntity((HumanBodyBone) i);

                if (IsBoneUsed(boneEntity))
                {
                    // Bone positions are the live local positions, while the rotations come from
                    // the reference pose.
                    parameters[index] = boneEntity.transform.localPosition;
                    parameters[index+1] = humanoid.referencePose.GetRotation((HumanBodyBone) i, isLocal);
                    index+=2;
                }
            }

            // Finished writing, return
            return parameters;
        }
    }
}
