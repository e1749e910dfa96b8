/*
 * Wraps a scene id in a command; the id is the single element of one array that serves as both the
 * do values and the undo values.
 */
using System.Collections.Generic;
using EntitiesUserFunctions;

namespace StudioRuntimes.StudioUserFunctions
{
	public class OpenSceneCommand : ICommand
	{
		private readonly string _sceneIdToOpen;
		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }

		public OpenSceneCommand(string sceneId)
		{
			_sceneIdToOpen = sceneId;
			List<object> list = new()
			{
				_sceneIdToOpen
			};
			var values = list.ToArray();
			undoValues = values;
			doValues = values;
		}

		public bool Do()
		{
			return false;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			return false;
		}
	}

}
