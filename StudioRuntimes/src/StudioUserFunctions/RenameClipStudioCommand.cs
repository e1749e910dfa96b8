/*
 * Works like the clip group rename but for a single animation clip: the clip and its RmpAsset
 * receive the same name through two sub-commands run in order inside one bundle.
 */
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;
using Entities.Animation;
using GarmeDor.models.assets;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.StudioUserFunctions
{
	public class RenameClipStudioCommand : BundleCommands
	{
		private readonly SceneAPI _sceneApi;
		private readonly AnimationClip _clip;
		private readonly string _name;
		private readonly RmpAsset _rmpAsset;

		public RenameClipStudioCommand(SceneAPI sceneApi, AnimationClip clip, string name, RmpAsset rmpAsset)
		{
			_sceneApi = sceneApi;
			_clip = clip;
			_name = name;
			_rmpAsset = rmpAsset;
		}

		protected override void Do()
		{
			Do(new RenameClipCommand(_clip, _name));
			Do(new RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name));
		}
	}
}
