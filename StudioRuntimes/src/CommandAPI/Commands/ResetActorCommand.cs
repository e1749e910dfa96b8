/*
 * Handles "resetactor" by resetting the position of a live actor clip's newton component to the
 * origin. A clip is chosen by its body-capture device ID, or the first clip with a paired body
 * capture is taken when no ID is given. If the ID belongs only to a left or right glove, or
 * matches nothing, the command returns its own error code and resets nothing.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using System.Threading.Tasks;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class ResetActorCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "resetactor";

        private readonly StudioScene _scene;

        public ResetActorCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public ResetActorCommand(Entities.Persistence.World world)
        {
            testWorld = world;
        }

        public override Task<ResponseMessage> ExecuteCommand(string content)
        {
            var code = ConvertMessageToInput<CommandAPIResetActorInput>(out var input, content);
            // Created up front, so a parse failure returns with the parse code and its text.
            var response = ResponseMessage.Create(code, CommandApiResponseText.GetText(code));
            // NO_DEVICE_ID is accepted; the empty ID then selects the first clip that has a body
            // capture.
            if (code != CommandApiResponseCodes.COMMAND_OK && code != CommandApiResponseCodes.NO_DEVICE_ID)
                return Task.FromResult(response);
            
            var world = _scene?.world ?? testWorld;
            if (world == null)
            {
                global::Entities.Abstractions.Helper.Logger.GetLogger<ResetActorCommand>().Error("Local world reference is not set");
                response = ResponseMessage.Create(CommandApiResponseCodes.STUDIO_NOT_LOADED);
                return Task.FromResult(response);
            }

            LiveActorClip liveActorClip = null;
            if (string.IsNullOrEmpty(input.deviceID))
            {
                // Only clips whose body-capture component is present qualify, and the first one in
                // list order is used.
                foreach (var clip in world.animation.sceneLiveActorClips)
                {
                    if (clip.pairedBodyCapture.component != null)
                    {
                        liveActorClip = clip;
                        break;
                    }
                }
            }
            else
            {
                liveActorClip = world.animation.sceneLiveActorClips.Find(x => x.pairedBodyCapture.component?.DeviceID == input.deviceID);
            }

            // This also covers a clip that was found but has no newton component.
            if (liveActorClip?.newton.component == null)
            {
                // Before reporting not found, the ID is checked against left and right glove
                // pairings, which get CANNOT_RESET_SG_ONLY_ACTOR instead.
                var actorSmartgloveLeft = world.animation.sceneLiveActorClips.Find(x => x.pairedSmartgloveLeft.component?.DeviceID == input.deviceID );
                var actorSmartgloveRight = world.animation.sceneLiveActorClips.Find(x => x.pairedSmartgloveRight.component?.DeviceID == input.deviceID );
                if (actorSmartgloveLeft != null || actorSmartgloveRight != null)
                {
                    response = ResponseMessage.Create(CommandApiResponseCodes.CANNOT_RESET_SG_ONLY_ACTOR);
                    return Task.FromResult(response);
                }
                Logger.GetLogger<ResetActorCommand>().Warning($"Cannot find any live actor clips by device ID: {input.deviceID}");
                response = ResponseMessage.Create(CommandApiResponseCodes.ACTOR_CLIP_NOT_FOUND);
                return Task.FromResult(response);
            }
            
            // Resets to Vector3.Zero, the origin.
            liveActorClip.newton.component.ResetPosition(System.Numerics.Vector3.Zero);
            
            response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, "Actor position has been reset");
            return Task.FromResult(response);
        }
    }
}
