/*
 * Renames an RmpAsset and pushes the change through the SceneAPI without awaiting it. The old name
 * is captured at construction, and Undo writes it back. Both directions stamp last_modified with
 * the current Unix time, so an undo also counts as a newer modification.
 */
using EntitiesUserFunctions;
using Entities.Helper;
using GarmeDor.models.assets;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.StudioUserFunctions
{
	public class RenameRmpAssetCommand : ICommand
	{
		private readonly SceneAPI _sceneApi;
		private readonly RmpAsset _rmpAsset;
		private readonly string _name;
		private readonly string _oldName;
		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }

		public RenameRmpAssetCommand(SceneAPI sceneApi, RmpAsset rmpAsset, string name)
		{
			_sceneApi = sceneApi;
			_rmpAsset = rmpAsset;
			_name = name;
			// The name is read at construction, so the command must be built before the name is
			// changed.
			_oldName = rmpAsset.name;
		}

		public bool Do()
		{
			_rmpAsset.name = _name;
			_rmpAsset.last_modified = Syncing.TimestampHelper.GetUnixNow();
			TaskHelper.FireAndForgetExecute(
				_sceneApi.UpdateRmpAsset(_rmpAsset, true),
				null,
				null
			);
			return false;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			_rmpAsset.name = _oldName;
			_rmpAsset.last_modified = Syncing.TimestampHelper.GetUnixNow();
			TaskHelper.FireAndForgetExecute(
				_sceneApi.UpdateRmpAsset(_rmpAsset, true),
				null,
				null
			);
			return false;
		}
	}
}
