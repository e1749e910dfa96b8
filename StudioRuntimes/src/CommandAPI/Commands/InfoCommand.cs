/*
 * Answers the info command with a flat list describing the current world. For each section the
 * parsed input asks for, it appends a label, a count and then that many names or IDs. The sections
 * come in a fixed order: devices, clips, actors, characters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Entities;
using Entities.Helper;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
	/// <summary>
	/// Used to output specific information about current world
	/// </summary>
	public class InfoCommand : CommandAPIGenericCommand
	{
		public const string COMMAND_NAME = "info";

		private readonly StudioScene _scene = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public InfoCommand(StudioScene scene)
		{
			_scene = scene;
		}

		public InfoCommand(Entities.Persistence.World world)
		{
			testWorld = world;
		}

		/// <summary>
		/// Executes given command
		/// </summary>
		public override Task<ResponseMessage> ExecuteCommand(string message)
		{
			var errorCode = ConvertMessageToInput(out CommandAPIInfoInput input, message);

			// The response is built up front with the parse result's text. A failed parse returns
			// it unchanged, and a successful one keeps its NoError or NoParameters code.
			var response = ResponseMessage.Create(errorCode, CommandApiResponseText.GetText(errorCode));

			// Checks if the conversion worked as expected
			if (!(errorCode ==  CommandApiResponseCodes.NoError || errorCode == CommandApiResponseCodes.NoParameters))
			{
				return Task.FromResult(response);
			}

			var world = _scene?.world ?? testWorld;

			// With no world, the response is returned without parameters.
			if (world != null)
			{
				// For example, devices and clips requested with two devices and one clip give
				// ["DevicesIDs", 2, id1, id2, "Clips", 1, clipName].
				var news = new List<object>();

				if (input.DoDevicesInfo)
				{
					var deviceLibrary = world.GetListOfLiveProductIDs();
					news.Add("DevicesIDs");
					news.Add(deviceLibrary.Count);
					foreach (var device in deviceLibrary)
						news.Add(device);
				}

				if (input.DoClipsInfo)
				{
					var clips = world.animation.sceneAnimationClips.Count;
					news.Add("Clips");
					news.Add(clips);
					for (int i = 0; i < clips; i++)
					{
						news.Add(world.animation.sceneAnimationClips[i].name);
					}
				}

				if (input.DoActorsInfo)
				{
					var actors = WorldHelper.GetActors(world);
					var count = actors.Count;
					news.Add("Actors");
					news.Add(count);
					foreach (var actor in actors)
					{
						news.Add(actor.name);
					}
				}

				if (input.DoCharactersInfo)
				{
					var characters = WorldHelper.GetCharacters(world);
					var count = characters.Count;
					news.Add("Characters");
					news.Add(count);
					foreach (var character in characters)
					{
						news.Add(character.name);
					}
				}

				response.parameters = news.ToArray();
			}

			return Task.FromResult(response);
		}
	}
}
