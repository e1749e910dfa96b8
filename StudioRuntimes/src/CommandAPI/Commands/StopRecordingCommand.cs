/*
 * Handles "recording/stop": after parsing the input and checking the world, it sends the stop
 * request only when some live action is recording, and otherwise answers NO_RECORDING_STARTED.
 * EmitCommand sends to the scene when there is one and otherwise raises the test event with the
 * test world as sender.
 */
using Entities.Persistence;
using System;
using System.Threading.Tasks;
using EntityTypes.CommandApiTypes;
using Entities.Abstractions.Helper;


namespace StudioRuntimes.CommandAPI.Commands
{
    public class StopRecordingCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "recording/stop";

        private readonly StudioScene _scene;
        private event EventHandler<CommandAPIRecordingInput> testCommand;

        public StopRecordingCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public StopRecordingCommand(World world, EventHandler<CommandAPIRecordingInput> action)
        {
            testWorld = world;
            testCommand += action;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            var currentlyRecording = false;

            ResponseMessage response;

            var code = ConvertMessageToInput<CommandAPIRecordingInput>(out var input, message);
            // As with start, NO_TIMESPAN is accepted, and any other parse failure returns its own
            // code.
            if (code is not (CommandApiResponseCodes.COMMAND_OK or CommandApiResponseCodes.NO_TIMESPAN))
            {
                response = ResponseMessage.Create(code);
                return Task.FromResult(response);
            }
            
            // A failed update is only logged; the stop still goes ahead.
            if (!input.UpdateTimeSpan())
            {
                code = CommandApiResponseCodes.TIME_FORMAT_INVALID;
                Logger.GetLogger<StopRecordingCommand>().Error(CommandApiResponseText.GetText(code));
            }
            
            var world = _scene?.world ?? testWorld;
            if (world == null)
            {
                Logger.GetLogger<StopRecordingCommand>().Error("Local world reference is not set");
                response = ResponseMessage.Create(CommandApiResponseCodes.STUDIO_NOT_LOADED, "Local world reference is not set");
                return Task.FromResult(response);
            }

            // An empty live-action list makes this false, so a stop with no actions gives
            // NO_RECORDING_STARTED.
            currentlyRecording = world.animation.sceneLiveActions.Exists(x => x.isRecording);

            if (currentlyRecording)
            {
                // The stop request is sent before the OK response is built.
                EmitCommand(input);
                response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, "Recording stopped");
            }
            else
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.NO_RECORDING_STARTED);
            }

            return Task.FromResult(response);
        }

        private void EmitCommand(CommandAPIRecordingInput input)
        {
            if (_scene != null)
                _scene.InvokeStopRecording(input);
            else if (testWorld != null)
                testCommand?.Invoke(testWorld, input);
        }
    }
}
