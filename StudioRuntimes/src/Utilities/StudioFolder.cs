/*
 * A scene folder built from an asset record. It takes its name, path and folder ID from the asset,
 * uses the folder ID as its scene element GUID, and gets its category from the start of the path.
 * Contents are kept in an event list and matched by GUID, so adding an element replaces any
 * different instance with the same GUID, and removing one targets whichever stored instance has
 * that GUID. Name and path changes raise their own events; UpdateFolder raises them only when the
 * value differs, while SetName always raises one.
 */
using System;
using EntityTypes.Folders;
using Entities;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;

namespace StudioRuntimes.Utilities
{
    public class StudioFolder : SceneElement, IDisposable
    {
        public static bool IsEmptyFolderId(FolderId folderId) => folderId == FolderId.EmptyFolderId;
        public event EventHandler<string> onFolderNameChanged;
        public event EventHandler<string> onFolderPathChanged;
        public string folderPath { get; private set; } = default;
        public FolderId folderId { get; }
        private readonly FolderCategory _category;
        private readonly ILogger _logger;

        public readonly EventList<ISceneElement> folderContents = new EventList<ISceneElement>();
        public StudioFolder(RmpAsset asset)
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            if (asset.asset_id == null) throw new ArgumentException(nameof(asset.asset_id));

            _logger = Logger.GetLogger<StudioFolder>();

            name = asset.name;
            folderPath = asset.folder_path;
            folderId = FolderId.FromString(asset.asset_id.Value);
            // The element's GUID is parsed from the folder ID value, so the two identify the
            // folder the same way.
            ChangeId(new Guid(folderId.Value));

            // Every category name is tested and the last prefix match wins; a path that matches
            // none leaves the category at the enum's default value.
            foreach (string enumString in new FolderCategoryNameEnumerator())
            {
                if (folderPath.StartsWith(enumString))
                {
                    _category = (FolderCategory)Enum.Parse(typeof(FolderCategory), enumString);
                }
            }
        }

        public FolderCategory GetFolderCategory() => _category;

        public void UpdateFolder(RmpAsset asset)
        {
            if (name != asset.name)
            {
                name = asset.name;
                onFolderNameChanged?.Invoke(this, name);
            }

            if (folderPath != asset.folder_path)
            {
                folderPath = asset.folder_path;
                onFolderPathChanged?.Invoke(this, folderPath);
            }
        }

        public bool AddElementToFolder(ISceneElement sceneElement)
        {
            // Only one element is kept per GUID: a different instance with the same GUID is
            // removed first, so the Contains check below is true only when this exact instance was
            // already present.
            ISceneElement folderContent = GetSceneElementById(sceneElement.guid);

            if (folderContent != null && sceneElement != folderContent)
            {
                RemoveElementFromFolder(folderContent); // Remove the original scene element with the same ID
            }

            if (Contains(sceneElement))
            {
                _logger.Warning("You are trying to add scene element " + sceneElement.name + " to a folder that already contains it");
                return false;
            }

            folderContents.Add(sceneElement);
            return true;
        }

        public bool RemoveElementFromFolder(ISceneElement sceneElement)
        {

            if (!Contains(sceneElement))
            {
                _logger.Warning("You are trying to remove a scene element " + sceneElement.name + " to a folder that doesn't contain it");
                return false;
            }

            ISceneElement folderContent = GetSceneElementById(sceneElement.guid);

            if (folderContent != null && sceneElement != folderContent) // Looking for the original folder content, in case we've added the duplicate to remove
                folderContents.Remove(folderContent);
            else
                folderContents.Remove(sceneElement);

            return true;
        }

        public void EmptyContents() => folderContents.Clear();
        public bool IsPopulated() => folderContents.Count > 0;
        /// <summary>
        /// Returns null when no element has the GUID; Contains and both add and remove depend on
        /// this lookup.
        /// </summary>
        public ISceneElement GetSceneElementById(Guid guid) => folderContents.Find(x => x.guid == guid);
        public bool Contains(ISceneElement sceneElement) => GetSceneElementById(sceneElement.guid) != null;

        public void Dispose()
        {
            folderContents.Clear();
        }

        internal void SetName(string newName)
        {
            name = newName;
            onFolderNameChanged?.Invoke(this, newName);
        }
    }
}
