/*
 * Handles the calibrate command. It parses the optional JSON body into a calibration input and
 * looks at the root entities that carry a NewtonComponent. It refuses when one of them is already
 * calibrating or none can calibrate. Otherwise it forwards the input to the scene, or, when there
 * is no scene, to the handler given with a world.
 */
using System;
using System.Threading.Tasks;

using EntityTypes.CommandApiTypes;

using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Persistence;

namespace StudioRuntimes.CommandAPI.Commands
{
	public class CalibrateCommand : CommandAPIGenericCommand
	{
		public const string COMMAND_NAME = "calibrate";

		private readonly StudioScene _scene = null;
		/// <summary>
		/// Raised only by EmitCommand when no scene is set, with the world as sender and the parsed
		/// input as argument.
		/// </summary>
		protected event EventHandler<CommandAPICalibrationInput>? testCommand;

		/// <summary>
		/// Constructor
		/// </summary>
		public CalibrateCommand(StudioScene scene)
		{
			_scene = scene;
		}
		/// <summary>
		/// With this constructor _scene stays null, so ExecuteCommand and EmitCommand fall back to
		/// the world and handler given here.
		/// </summary>
		public CalibrateCommand(World world, EventHandler<CommandAPICalibrationInput> action) 
		{
			testWorld = world;
			testCommand += action;
		}

		/// <summary>
		/// Executes given command
		/// </summary>
		public override Task<ResponseMessage> ExecuteCommand(string content)
		{
			ResponseMessage response;
			// An empty or whitespace body gives NoParameters and a default input, which is still
			// accepted below. Unparsable JSON gives IncorrectParameters and ends the call.
			var errorCode = ConvertMessageToInput(out CommandAPICalibrationInput input, content);

			// Checks if the conversion worked as expected
			if (!(errorCode == CommandApiResponseCodes.NoError || errorCode == CommandApiResponseCodes.NoParameters))
			{
				response = ResponseMessage.Create(errorCode);
				return Task.FromResult(response);
			}

			// The scene's world takes precedence; the world from the other constructor is used
			// only when the scene or its world is null.
			var world = _scene?.world ?? testWorld;

			// Check access of the world
			if (world == null)
			{
				Logger.GetLogger<CalibrateCommand>().Error("Local world reference is not set");
				response = ResponseMessage.Create(CommandApiResponseCodes.RequestNotAccepted, $"Local world reference is not set");
				return Task.FromResult(response);
			}

			// Only root entities are searched, so a NewtonComponent on a child entity is neither
			// checked nor counted.
			var entities = world.RootEntities.FindAll((x) => x.GetComponent<NewtonComponent>() != null);

			// Check if any device is being calibrated
			bool isCalibrating = entities.Exists((x) => x.GetComponent<NewtonComponent>().isCalibrationInProgress);

			// A calibration already running returns CalibrationInProgress before any new one is
			// emitted.
			if (isCalibrating)
			{
				response = ResponseMessage.Create(CommandApiResponseCodes.CalibrationInProgress);
				return Task.FromResult(response);
			}

			// Check if any device is calibratable
			bool thereIsCalibratable = entities.Exists((x) => x.GetComponent<NewtonComponent>().IsCalibratable(out string str));

			// Emit event
			if (thereIsCalibratable)
			{
				// Fires only when at least one device reports it is calibratable, and the response
				// is returned without waiting for calibration to finish.
				EmitCommand(input);

				response = ResponseMessage.Create(CommandApiResponseCodes.NoError, "Calibration started");
			}
			// Device is not calibratable
			else
			{
				response = ResponseMessage.Create(CommandApiResponseCodes.NoCalibratableDevices);
			}

			return Task.FromResult(response);
		}

		private void EmitCommand(CommandAPICalibrationInput input)
        {
            if (_scene != null)
            {
				_scene.InvokeCalibrateCommand(input);
            }
            else if (testWorld is not null) 
            {
				testCommand?.Invoke(testWorld, input);
            }
        }
	}
}
