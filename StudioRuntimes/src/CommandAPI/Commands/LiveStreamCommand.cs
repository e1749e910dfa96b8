using System;
using System.Threading.Tasks;

using EntityTypes.CommandApiTypes;

using Entities.Persistence;
using Entities.Animator;
using Entities.Components;

namespace StudioRuntimes.CommandAPI.Commands
{
	/// <summary>
	/// Forwards live stream requests to the current scene
	/// </summary>
	public class LiveStreamCommand : CommandAPIGenericCommand
	{
		public const string COMMAND_NAME = "livestream";

		private readonly StudioScene _scene = null;
		private event EventHandler<CommandAPILiveStreamInput>? _testCommand;

		/// <summary>
		/// Constructor
		/// </summary>
		public LiveStreamCommand(StudioScene scene)
		{
			_scene = scene;
		}
		public LiveStreamCommand(World world, EventHandler<CommandAPILiveStreamInput> action)
		{
			testWorld = world;
			_testCommand += action;
        }

		/// <summary>
		/// Executes given command
		/// </summary>
		public override Task<ResponseMessage> ExecuteCommand(string message)
		{
			var errorCode = ConvertMessageToInput(out CommandAPILiveStreamInput input, message);

			var response = ResponseMessage.Create(errorCode, CommandApiResponseText.GetText(errorCode));

			// Checks if the conversion worked as expected
			if (!(errorCode == CommandApiResponseCodes.NoError || errorCode == CommandApiResponseCodes.NoParameters))
			{
				return Task.FromResult(response);
			}

			// Execute command
			if (_scene is not null)
			{
				_scene.InvokeLiveStreamCommand(input);
			}
			// Emit test command
			else if (_testCommand is not null)
			{
				// The test world is passed as the event sender.
				_testCommand(testWorld, input);
            }

			return Task.FromResult(response);
		}
	}
}
