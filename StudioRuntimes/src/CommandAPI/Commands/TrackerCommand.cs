/*
 * Handles "tracker": it checks the bone name and finds the target actor, then, unless the request
 * is query-only, stamps the actor's guid on the input and sends it on. The response carries a
 * position and a rotation: the attached bone's transform when no device ID is given, the actor's
 * hip transform when one is. Without a device ID, the first clip with both a valid body capture
 * and a valid newton is used. With one, the command finds the live action that has that device ID
 * and then the clip paired with it.
 */
using Entities;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Persistence;
using System;
using System.Threading.Tasks;
using EntityTypes.CommandApiTypes;
using Entities.Abstractions.Helper;


namespace StudioRuntimes.CommandAPI.Commands
{
    public class TrackerCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "tracker";

        private readonly StudioScene _scene;
        private event EventHandler<CommandAPITrackerInput> testCommand;

        public TrackerCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public TrackerCommand(World world, EventHandler<CommandAPITrackerInput> action)
        {
            testWorld = world;
            testCommand += action;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            ResponseMessage response;

            // Unlike the recording commands, this returns every non-OK parse code.
            var code = ConvertMessageToInput<CommandAPITrackerInput>(out var input, message);
            if (code != CommandApiResponseCodes.COMMAND_OK)
            {
                response = ResponseMessage.Create(code);
                return Task.FromResult(response);
            }

            // Resolves the requested bone name; a failure gives INVALID_BONE_NAME before the world
            // is read.
            if (!input.UpdateBoneAttached())
            {
                global::Entities.Abstractions.Helper.Logger.GetLogger<TrackerCommand>().Warning($"[TrackerCommand] invalid bone name");
                code = CommandApiResponseCodes.INVALID_BONE_NAME;
                response = ResponseMessage.Create(code);
                return Task.FromResult(response);
            }

            var world = _scene?.world ?? testWorld;
            if (world == null)
            {
                global::Entities.Abstractions.Helper.Logger.GetLogger<TrackerCommand>().Error("Local world reference is not set");
                response = ResponseMessage.Create(CommandApiResponseCodes.STUDIO_NOT_LOADED);
                return Task.FromResult(response);
            }

            // Default OK response, which either branch below may replace with an error code.
            response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, "Tracker binded");

            if (string.IsNullOrEmpty(input?.deviceID))
            {
                NewtonComponent validActor = null;
                foreach (var actor in world.animation.sceneLiveActorClips)
                {
                    if (actor.pairedBodyCapture.IsValid && actor.newton.IsValid)
                    {
                        validActor = actor.newton.component;
                        break;
                    }
                }

                if (validActor != null)
                {
                    // Query-only requests skip sending the input and only report the transform.
                    if (!input.isQueryOnly)
                    {
                        input.actorGuid = validActor.guid;
                        EmitCommand(input);
                    }

                    // The bone index was set by UpdateBoneAttached, and the reply holds that
                    // bone's position and rotation.
                    var boneEntity = validActor.humanoidComponent.GetBoneEntity(input.boneAttachedIndex);
                    var boneTransform = boneEntity.transform;

                    response.parameters = new object[] {boneTransform.position, boneTransform.rotation};
                }
                else
                {
                    response = ResponseMessage.Create(CommandApiResponseCodes.NO_VALID_ACTORS);
                }
            }
            else
            {
                // Two lookups: the device ID leads to a live action, then to the clip paired with
                // it; if no live action is found, the second search is skipped.
                var baseLiveAction = world.animation.sceneLiveActions.Find(x => x.DeviceID == input.deviceID);
                var activeActor = baseLiveAction != null ? world.animation.sceneLiveActorClips.Find(x => x.IsLiveActionPaired(baseLiveAction)) : null;
                if (activeActor != null)
                {
                    if (!input.isQueryOnly)
                    {
                        input.actorGuid = activeActor.newton.component.guid;
                        EmitCommand(input);
                    }

                    // This branch reports the hip transform, not the requested bone.
                    var hipTransform = activeActor.newton.component.humanoidComponent.hip.entity.transform;

                    response.parameters = new object[] { hipTransform.position, hipTransform.rotation };
                }
                else
                {
                    response = ResponseMessage.Create(CommandApiResponseCodes.ACTOR_CLIP_NOT_FOUND);
                }
            }

            return Task.FromResult(response);
        }

        private void EmitCommand(CommandAPITrackerInput input)
        {
            if (_scene != null)
                _scene.InvokeTracker(input);
            else if (testWorld != null)
                testCommand?.Invoke(testWorld, input);
        }
    }
}
