/*
 * Renames an entity and the asset that goes with it in one bundled command. Do runs an entity
 * rename and then an asset rename through the scene API, and both use the same new name.
 */
using Entities;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;
using GarmeDor.models.assets;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.StudioUserFunctions;

namespace StudioRuntimes
{
	public class RenameEntityStudioCommand : BundleCommands
	{
		private readonly SceneAPI _sceneApi;
		private readonly Entity _entity;
		private readonly string _name;
		private readonly RmpAsset _rmpAsset;

		public RenameEntityStudioCommand(SceneAPI sceneApi, Entity entity, string name, RmpAsset rmpAsset)
		{
			_entity = entity;
			_name = name;
			_rmpAsset = rmpAsset;
			_sceneApi = sceneApi;
		}

		protected override void Do()
		{
			Do(new RenameEntityCommand(_entity, _name), true);
			Do(new RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name), true);
		}
	}
}
