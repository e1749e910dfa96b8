using System.Threading.Tasks;

using EntityTypes.CommandApiTypes;

using Entities.Persistence;
using Entities.Animator;

namespace StudioRuntimes.CommandAPI.Commands
{
	public class PlaybackCommand : CommandAPIGenericCommand
	{
		// Used to trigger this class as executor by the command dictionary
		public const string COMMAND_NAME = "playback";

		private readonly StudioScene? _scene = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public PlaybackCommand(StudioScene scene)
		{
			_scene = scene;
		}

		/// <summary>
		/// For tests only
		/// </summary>
		public PlaybackCommand(WorldAnimatorController animatorController)
		{
			TestAnimatorController = animatorController;
		}

		/// <summary>
		/// Executes given command
		/// </summary>
		public override Task<ResponseMessage> ExecuteCommand(string message)
		{
			var errorCode = ConvertMessageToInput(out CommandAPIPlaybackInput input, message);

			// Checks if the conversion worked as expected
			if (errorCode != CommandApiResponseCodes.NoError)
			{
				var falseRes = ResponseMessage.Create(CommandApiResponseCodes.NoError, "No Playback Input");
				return Task.FromResult(falseRes);
			}

			// Get the current animator controller
			var animatorController = _scene?.worldAnimatorController ?? TestAnimatorController;

			// Do the actions requested, playing state cannot change while recording
			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.PlayingState) && input.IsPlaying != animatorController.isPlaying && !animatorController.isRecording)
			{
				if (input.IsPlaying)
					animatorController.Play();
				else
					animatorController.Pause();
			}

			// Gest to first or last frame, or goes to a specific frame
			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.FirstFrame))
			{
				animatorController.GoToFirstFrame();
			}
			else if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.LastFrame))
			{
				animatorController.GoToLastFrame();
			}

			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.Frame))
			{
				animatorController.GoTo(new(input.CurrentTime));
			}

			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.PlaybackSpeed))
			{
				animatorController.PlaybackSpeedMultiplier = input.PlaybackSpeed;
			}

			var ok = ResponseMessage.Create(CommandApiResponseCodes.NoError, "Playback updated");
			
			// The order is fixed: current seconds, playing as 1 or 0, min seconds, max seconds,
			// speed multiplier.
			ok.parameters = new object[] {
				animatorController.currentTime.GetSeconds(),
				animatorController.isPlaying == true ? 1 : 0,
				animatorController.minTime.GetSeconds(),
				animatorController.maxTime.GetSeconds(),
                animatorController.PlaybackSpeedMultiplier,
                };

			return Task.FromResult(ok);
		}
	}
}
