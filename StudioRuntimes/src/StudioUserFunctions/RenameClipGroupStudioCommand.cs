/*
 * Renames a clip group and its linked RmpAsset to the same name as one bundled command. The
 * in-memory clip group rename runs before the asset rename, which is sent through the SceneAPI.
 */
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;
using Entities.Animation.ClipPlayer;
using GarmeDor.models.assets;
using StudioRuntimes.Syncing;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.StudioUserFunctions
{
	public class RenameClipGroupStudioCommand : BundleCommands
	{
		private readonly SceneAPI _sceneApi;
		private readonly ClipGroup _clipGroup;
		private readonly string _name;
		private readonly RmpAsset _rmpAsset;

		public RenameClipGroupStudioCommand(SceneAPI sceneApi, ClipGroup clipGroup, string name, RmpAsset rmpAsset)
		{
			_sceneApi = sceneApi;
			_clipGroup = clipGroup;
			_name = name;
			_rmpAsset = rmpAsset;
		}

		protected override void Do()
		{
			Do(new RenameClipGroupCommand(_clipGroup, _name));
			Do(new RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name));
		}
	}
}
