/*
 * Handles "recording/start" by checking the scene's live actions and sending the start request
 * only when none is recording and at least one is manually paired. A request that arrives during a
 * recording gets ALREADY_RECORDING, with the time elapsed since the recording system started.
 * EmitCommand sends to the scene when one was given; otherwise it raises the test event with the
 * test world as sender, so the same checks run in both setups.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence;
using Serilog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using EntityTypes.CommandApiTypes;


namespace StudioRuntimes.CommandAPI.Commands
{
    public class StartRecordingCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "recording/start";

        private readonly StudioScene _scene;
        private readonly ILogger _logger;
        /// <summary>
        /// Filled only by the world constructor and raised by EmitCommand when no scene exists.
        /// </summary>
        private event EventHandler<CommandAPIRecordingInput> testCommand;

        public StartRecordingCommand (StudioScene scene)
        {
            _logger = global::Entities.Abstractions.Helper.Logger.GetLogger<StartRecordingCommand>();
            _scene = scene;
        }

        public StartRecordingCommand (World world, EventHandler<CommandAPIRecordingInput> action)
        {
            _logger = global::Entities.Abstractions.Helper.Logger.GetLogger<StartRecordingCommand>();
            testWorld = world;
            testCommand += action;
        }


        public override Task<ResponseMessage> ExecuteCommand (string message)
        {
            ResponseMessage response;

            var code = ConvertMessageToInput<CommandAPIRecordingInput>(out var input, message);
            // NO_TIMESPAN counts as valid input; any other non-OK parse code is returned
            // unchanged.
            if (code is not (CommandApiResponseCodes.COMMAND_OK or CommandApiResponseCodes.NO_TIMESPAN))
            {
                response = ResponseMessage.Create(code);
                return Task.FromResult(response);
            }

            // A failed time-span update is logged, and execution carries on.
            if (!input.UpdateTimeSpan())
            {
                code = CommandApiResponseCodes.TIME_FORMAT_INVALID;
                _logger.Error(CommandApiResponseText.GetText(code));
            }
                

            var world = _scene?.world ?? testWorld;
            if (world == null)
            {
                _logger.Error("Local world reference is not set");
                    response = ResponseMessage.Create(CommandApiResponseCodes.STUDIO_NOT_LOADED, "Local world reference is not set");
                return Task.FromResult(response);
            }

            // With no live actions at all, NO_LIVE_ACTION is returned before the pairing checks.
            if (world.animation.sceneLiveActions.Count == 0)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.NO_LIVE_ACTION);
                return Task.FromResult(response);
            }

            var currentlyRecording = false;
            var currentlyPairedWithRecording = false;
            BaseLiveAction currentlyPairedAndRecordingLiveAction = null;

            // One pass finds whether any action is recording, whether any is manually paired, and
            // the last action that is both.
            foreach (var liveAction in world.animation.sceneLiveActions)
            {
                currentlyRecording = currentlyRecording || liveAction.isRecording;

                var isPaired = world.IsLiveActionManuallyPaired(liveAction);
                currentlyPairedWithRecording |= isPaired;

                if (liveAction.isRecording && isPaired)
                    currentlyPairedAndRecordingLiveAction = liveAction;
            }

            // When nothing is recording, no paired action gives LIVE_ACTION_NOT_PAIRED, while at
            // least one paired action starts recording with a start time of 0.
            if (!currentlyRecording)
            {
                if (!currentlyPairedWithRecording)
                {
                    response = ResponseMessage.Create(CommandApiResponseCodes.LIVE_ACTION_NOT_PAIRED);
                }
                else
                {
                    response = ResponseMessage.Create(CommandApiResponseCodes.COMMAND_OK, "Recording started");
                    response.SetStartTime(0L);
                    EmitCommand(input);
                }
            }
            else
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.ALREADY_RECORDING);

                // The default of 0 is replaced by the Stopwatch ticks elapsed since
                // recordingSystemStart when a paired recording action was found; for example, a
                // start at 1,000 ticks and a current reading of 5,000 give 4,000.
                response.SetStartTime(0L);
                if (currentlyPairedAndRecordingLiveAction != null)
                    response.SetStartTime(Stopwatch.GetTimestamp() - world.recordingDuration.recordingSystemStart);
                else _logger.Error("[CommandAPI::StartRecordingCommand] currentlyPairedAndRecordingLiveAction is null, when it should not. Responding with zero start time");
            }

            return Task.FromResult(response);
        }

        private void EmitCommand (CommandAPIRecordingInput input)
        {
            if (_scene != null)
                _scene.InvokeStartRecording(input);
            else if (testWorld != null)
                testCommand?.Invoke(testWorld, input);
        }
    }
}
