/*
 * Implements scene persistence against the backend through a Session, with no local store, so
 * members that need local state throw NotSupportedException and texture-record creation returns an
 * empty list. Scene elements, clip groups and property changes are turned into bytes by one static
 * serializer and passed to Session calls for upload, and the same serializer turns downloaded
 * bytes back into objects. Syncing property changes turns each change into base64 text. Batches of
 * up to 100 changes are sent inline, and larger batches go as gzipped JSON to a signed upload URL.
 * The server's reply is read either inline or from a gzipped JSON download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Connection;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using EntityTypes.Texture;
using Newtonsoft.Json;
using BeldaRel;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;
using StudioRuntimes.Syncing;
using Serilog;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// Holds only the injected session, texture library, logger and ids, and Dispose releases none
    /// of them, so the session and texture library stay usable after this object is disposed.
    /// </summary>
    public sealed class BackendScenePersistence : IScenePersistence
    {
        /// <summary>
        /// Every instance shares this one serializer for uploads and downloads alike, so changing
        /// it changes the byte format of every asset and property change this class sends and reads
        /// back.
        /// </summary>
        static readonly IDataSerializer s_sceneAssetSerializer = new HeaderLZ4MessagePackDataSerializer();
        readonly Session _session;
        readonly TeamId _teamId;
        readonly ProjectId _projectId;
        readonly SceneId _sceneId;
        readonly LocalTextureLibrary _localTextureLibrary;
        readonly ILogger _logger;

        public BackendScenePersistence(
            Session session, TeamId teamId, ProjectId projectId, SceneId sceneId, LocalTextureLibrary localTextureLibrary,
            ILogger logger)
        {
            _session = session;
            _teamId = teamId;
            _projectId = projectId;
            _sceneId = sceneId;
            _localTextureLibrary = localTextureLibrary;
            // ForContext tags every log entry from this instance with this class as its source.
            _logger = logger.ForContext<BackendScenePersistence>();
        }

        public void Dispose()
        {
        }

        public Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, long lastSynced)
        {
            throw new NotSupportedException();
        }

        public Task<List<RmpTexture>> CreateSceneAssetRmpTextures(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, RmpAsset parentRmp,
            List<List<Texture>> materialComponentTextures)
        {
            // Returns an empty list without calling the backend, so callers get no RmpTexture
            // entries from this implementation.
            return Task.FromResult(new List<RmpTexture>());
        }

        /// <summary>
        /// Downloads the texture to a local path through the session and checks that file's md5
        /// before reading its bytes. A mismatch throws PersistenceLayerException with both hashes
        /// in the message instead of returning the data.
        /// </summary>
        public async Task<byte[]> LoadTextureData(AssetId assetId, string textureId, string name, string md5)
        {
            string path = await _session.DownloadTexture(assetId, textureId, name);
            // On a mismatch the md5 is computed again for the exception message, so the file is
            // hashed twice in that case.
            if (_localTextureLibrary.GetMd5(path) != md5)
                throw new PersistenceLayerException($"Downloaded texture md5: {_localTextureLibrary.GetMd5(path)}, expected: {md5}");
            return await IOHelper.ReadFileBytesAsync(path);
        }

        public async Task<RmpTexture> CreateRmpTextureEntryFromRecord(RmpTexture rmpTexture, string localPathToFile)
        {
            return await _session.CreateSceneTextureAssetV2(rmpTexture, localPathToFile);
        }

        public async Task MarkRmpAssetAsDeleted(RmpAsset rmpAsset, long lastModified)
        {
            // Copies every field of the record into a new input and changes only two of them:
            // is_deleted is forced to true and last_modified takes the given value. The trailing
            // true goes to UpdateAsset as is, the same flag UpdateRmpAsset passes.
            await _session.UpdateAsset(new RmpAssetInput {
                team_id = rmpAsset.team_id,
                project_id = rmpAsset.project_id,
                scene_id = rmpAsset.scene_id,
                asset_id = rmpAsset.asset_id,
                name = rmpAsset.name,
                asset_type = rmpAsset.asset_type,
                folder_id = rmpAsset.folder_id,
                is_deleted = true,
                clip_subtype = rmpAsset.clip_subtype,
                folder_path = rmpAsset.folder_path,
                created_at = rmpAsset.created_at,
                last_modified = lastModified,
            }, true);
        }

        public Task MarkRmpAssetsUpdated(List<RmpAsset> rmpAssets, long lastModified) => throw new NotSupportedException();
        public Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        public Task AddSceneAssetModifications(
            RmpAsset rmpAsset, long localSyncTimestamp, long serverSyncTimestamp,
            SceneAssetModifications pendingLocalAssetModifications,
            SceneAssetSyncedModifications onlineModifications
        )
        {
            throw new NotSupportedException();
        }

        public Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> items) { throw new NotSupportedException(); }
        public Task<bool> HasLocalData() => throw new NotSupportedException();
        public Task<bool> IsSynced() => throw new NotSupportedException();
        public Task SetSyncTimestamp(long timestamp) => throw new NotSupportedException();

        public Task<RmpAsset> CreateSceneAsset<T>(
            T sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAsset rmpAsset,
            IProgress<float> progressCallback = null
        ) where T : class
        {
            // The whole element is serialized into one byte array. The team, project and scene
            // arguments are not passed on; only rmpAsset, folderId, the bytes and the progress
            // callback reach the session.
            byte[] assetBytes = s_sceneAssetSerializer.Serialize(sceneElement);
            return _session.CreateSceneAssetIdAsset(rmpAsset, folderId, assetBytes, progressCallback);
        }

        public async Task<RmpAssetGroup> CreateSceneAssetGroupAssets(
            ClipGroup sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, FolderId folderId, RmpAsset rmpAsset,
            List<RmpAsset> rmpDependencies, IProgress<float> progressCallback = null
        )
        {
            // The group object itself is serialized separately from its clips. Both are uploaded
            // in one session call, and only after that upload finishes is the group created from
            // the returned records.
            byte[] assetBytes = s_sceneAssetSerializer.Serialize(sceneElement);
            // deps follows the order GetClips returns, one byte array per clip.
            var deps = new List<byte[]>();
            foreach (AnimationClip animationClip in sceneElement.GetClips())
            {
                // The clip is passed to Serialize typed as BaseClip rather than AnimationClip.
                BaseClip clip = animationClip;
                deps.Add(s_sceneAssetSerializer.Serialize(clip));
            }

            List<RmpCreateAsset> rmpCreateAssets = await _session.UploadAndCreateRmpCreateAssets(
                rmpDependencies, rmpAsset, folderId, deps, assetBytes, progressCallback
            );

            // The created assets are passed to the group creation as an array, together with the
            // element's own name.
            return await _session.CreateSceneRmpAssetGroupV2(teamId, projectId, sceneId, groupId, sceneElement.name, rmpCreateAssets.ToArray());
        }

        public async Task DeleteAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAsset rmpAsset)
        {
            // Deletion goes through the asset update with deleteAsset set, using only the scene id
            // and the record; the team and project arguments are not used.
            await _session.UpdateAsset(sceneId, rmpAsset, deleteAsset: true);
        }

        public async Task DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetGroup rmpAssetGroup)
        {
            // Passes the group record unchanged to the group update, so whatever deletion state
            // the record already carries is what gets sent; this method sets no flag itself.
            await _session.UpdateAssetGroup(teamId, sceneId, rmpAssetGroup.group_id, rmpAssetGroup);
        }

        public Task<byte[]> ReadAssetFileBytes(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        public async Task<T> LoadSceneAsset<T>(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId,
            IProgress<float> progress = null
        ) where T : class
        {
            // The as-cast gives null both when nothing was downloaded and when the deserialized
            // object is not a T.
            return await LoadSceneAsset(typeof(T), teamId, projectId, sceneId, assetId, progress) as T;
        }

        public async Task<object> LoadSceneAsset(
            Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId,
            IProgress<float> progress = null
        )
        {
            byte[] sceneAssetBytes = await _session.DownloadSceneAsset(teamId, projectId, sceneId, assetId, progress);
            // A missing download is logged and returned as null rather than thrown, so callers
            // must handle a null result.
            if (sceneAssetBytes == null)
            {
                _logger.Error($"No scene data found for scene asset:{sceneId}");
                return null;
            }

            // Deserializes with the runtime Type given, so the bytes must have been written by the
            // same serializer for a matching type.
            return s_sceneAssetSerializer.Deserialize(type, sceneAssetBytes);
        }

        public async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            // All three list requests start before any is awaited, so they run at the same time.
            // Task.WhenAll waits for all of them and rethrows if any fails.
            Task<List<RmpAsset>> loadSceneAssets = _session.ListSceneAssets(projectId, sceneId, activeOnly: true);
            Task<List<RmpAssetGroup>> loadSceneAssetGroups = _session.ListAssetGroups(projectId, sceneId, activeOnly: true);
            Task<List<RmpTexture>> loadSceneTextureAssets = _session.ListSceneTextureAssets(teamId, sceneId, activeOnly: true);
            await Task.WhenAll(
                loadSceneAssets,
                loadSceneAssetGroups,
                loadSceneTextureAssets
            );
            var data = new SceneData();
            // After WhenAll these awaits only unwrap finished results, each requested with
            // activeOnly set.
            data.sceneAssets.AddRange(await loadSceneAssets);
            data.sceneTextures.AddRange(await loadSceneTextureAssets);
            data.sceneAssetGroups.AddRange(await loadSceneAssetGroups);
            return data;
        }

        public Task MarkTextureAssetDeleted(TeamId teamId, RmpTexture rmpTexture, long lastModified)
        {
            // Marks the texture deleted using only its asset and texture ids, the team id and the
            // given timestamp; other texture fields are not sent.
            return _session.UpdateTexture(
                teamId: teamId, assetId: rmpTexture.asset_id, textureId: rmpTexture.texture_id, isDeleted: true,
                lastModified: lastModified
            );
        }

        public async Task UpdateRmpAsset(RmpAsset assetToModify)
        {
            // Unlike MarkRmpAssetAsDeleted, this takes is_deleted and last_modified from the
            // record itself, so the caller must set both before calling.
            await _session.UpdateAsset(new RmpAssetInput {
                team_id = assetToModify.team_id,
                project_id = assetToModify.project_id,
                scene_id = assetToModify.scene_id,
                asset_id = assetToModify.asset_id,
                name = assetToModify.name,
                asset_type = assetToModify.asset_type,
                folder_id = assetToModify.folder_id,
                is_deleted = assetToModify.is_deleted,
                clip_subtype = assetToModify.clip_subtype,
                folder_path = assetToModify.folder_path,
                created_at = assetToModify.created_at,
                last_modified = assetToModify.last_modified,
            }, true);
        }

        public async Task UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup)
        {
            await _session.UpdateAssetGroup(rmpAssetGroup.team_id, rmpAssetGroup.scene_id, rmpAssetGroup.group_id, rmpAssetGroup);
        }

        public Task UpdateRmpTexture(RmpTexture rmpTexture) => throw new NotSupportedException();

        public Task<SceneAssetModifications> LoadPendingSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        public async Task<SceneAssetModifications> LoadSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, long lastSyncTimestamp)
        {
            // Fetches the changes made after lastSyncTimestamp. When the reply carries a changes
            // URL, the inline list is replaced by the gzipped JSON downloaded from there.
            RmpAssetChanges result = await _session.LoadSceneAssetChanges(teamId, projectId, sceneId, assetId, lastSyncTimestamp);
            if (!string.IsNullOrWhiteSpace(result.changes_s3_url))
            {
                byte[] data = await DownloadAndGzipDecompress(result.changes_s3_url);
                result.change_list = JsonConvert.DeserializeObject<List<RmpAssetChange>>(Encoding.UTF8.GetString(data));
            }

            // The returned timestamp is the server's last_server_ts, not the argument, so a caller
            // can pass it into the next load to continue from there.
            var response = new SceneAssetModifications { lastSyncTimestamp = result.last_server_ts };
            foreach (RmpAssetChange assetChange in result.change_list)
            {
                // property_data is base64 of serializer bytes, the same encoding
                // SyncSceneAssetModifications uses when sending. A missing Index becomes 0.
                var data = Convert.FromBase64String(assetChange.property_data);
                response.assetChanges.Add(new SceneAssetModification(
                            assetChange.id, assetChange.client_ts, assetChange.Index ?? 0, assetChange.server_ts,
                            s_sceneAssetSerializer.Deserialize<SerializedPropertyChange>(data)
                        ));
            }

            return response;
        }


        public Task AddSceneAssetModifications(RmpAsset rmpAsset, List<SceneAssetModification> sceneAssetModifications, long timestampInMilliseconds) => throw new NotSupportedException();
        public Task AddSceneAssetModifications(List<AssetModifications> assetsModifications, long timestampInMilliseconds) => throw new NotSupportedException();

        public async Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp)
        {
            // Only batches of more than 100 go through the upload URL; exactly 100 changes are
            // still sent inline.
            const int THRESHOLD = 100;

            var changes = new List<RmpAssetChangeInput>();
            foreach (SceneAssetModification assetModification in sceneAssetModifications)
            {
                // Each property change is serialized and then base64 encoded so it fits a string
                // field. Its Id, Index, property path and client timestamp travel alongside it.
                byte[] data = s_sceneAssetSerializer.Serialize(assetModification.propertyChange);
                changes.Add(new RmpAssetChangeInput {
                    Id = assetModification.id,
                    Index = assetModification.Index,
                    property_path = assetModification.propertyChange.path,
                    property_data = Convert.ToBase64String(data),
                    client_ts = assetModification.timestamp,
                });
            }

            RmpAssetChanges result;
            if (changes.Count > THRESHOLD)
            {
                // For a large batch, the whole list becomes UTF-8 JSON and is gzipped and PUT to a
                // URL from the session. The sync call then sends that URL in place of the changes.
                string serializedJson = JsonConvert.SerializeObject(changes);
                byte[] serializedBytes = Encoding.UTF8.GetBytes(serializedJson);
                string uploadUrl = await _session.GetSignedUploadUrlAssetChanges(teamId, projectId, sceneId, assetId);
                await GzipCompressAndUploadData(uploadUrl, serializedBytes);

                result = await _session.SyncSceneAssetChanges(teamId, projectId, sceneId, assetId, uploadUrl, lastSyncedTimestamp);
            }
            else
                result = await _session.SyncSceneAssetChanges(teamId, projectId, sceneId, assetId, changes, lastSyncedTimestamp);

            // The server can answer inline or through a URL to gzipped JSON. In the second case
            // the downloaded list replaces change_list.
            if (!string.IsNullOrWhiteSpace(result.changes_s3_url))
            {
                byte[] data = await DownloadAndGzipDecompress(result.changes_s3_url);
                result.change_list = JsonConvert.DeserializeObject<List<RmpAssetChange>>(Encoding.UTF8.GetString(data));
            }

            // A null change_list means neither form produced a list and is treated as failure,
            // while an empty list is accepted as a sync with no remote changes.
            if (result.change_list == null)
                throw new InvalidOperationException("Failed to fetch changes from server");

            // Changes from the server are decoded exactly as in LoadSceneAssetModifications, with
            // a missing Index becoming 0.
            var response = new SceneAssetSyncedModifications(result.last_server_ts, null);
            foreach (RmpAssetChange assetChange in result.change_list)
            {
                var data = Convert.FromBase64String(assetChange.property_data);
                response.assetChanges.Add(new SceneAssetModification(
                            assetChange.id, assetChange.client_ts, assetChange.Index ?? 0, assetChange.server_ts,
                            s_sceneAssetSerializer.Deserialize<SerializedPropertyChange>(data)
                        ));
            }

            return response;
        }

        public Task UpdateSyncTimestamp(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> assetModifications, long syncTimestamp)
        {
            throw new NotSupportedException();
        }

        public Task<RmpAsset> CreateFolderAsset(RmpAsset folderRmpAsset, string folderName, string folderPath, FolderCategory folderCategory)
        {
            // The team id comes from the folder record, and the trailing true is passed to the
            // session as is.
            return _session.CreateFolderAsset(folderRmpAsset.team_id, folderName, folderPath, folderCategory, folderRmpAsset, true);
        }

        public Task<List<RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets()
        {
            throw new NotSupportedException();
        }

        public Task<List<SyncingSceneItem>> GetModifiedSceneAssets(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            throw new NotSupportedException();
        }

        public Task<RmpAssetGroup> CreateSceneAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, string name, AssetId[] assetIds, long lastModified)
        {
            return _session.CreateSceneRmpAssetGroup(teamId, projectId, sceneId, groupId, name, assetIds, lastModified);
        }

        static async Task GzipCompressAndUploadData(string url, byte[] data)
        {
            // Opens the request body for a PUT and writes the data through a GZipStream. The
            // nested usings close the gzip stream first, which flushes its final block before the
            // request stream closes.
            var httpRequest = (HttpWebRequest) WebRequest.Create(url);
            httpRequest.Method = "PUT";
            using (Stream dataStream = await httpRequest.GetRequestStreamAsync())
                using (var zipStream = new GZipStream(dataStream, CompressionMode.Compress))
                    zipStream.Write(data, 0, data.Length);

            // The response is requested only after the body is fully written and closed, and a
            // non-success status ends the upload.
            using (var response = (HttpWebResponse) await httpRequest.GetResponseAsync())
                await response.EnsureSuccessStatusCode();
        }

        static async Task<byte[]> DownloadAndGzipDecompress(string url)
        {
            var httpRequest = (HttpWebRequest) WebRequest.Create(url);
            httpRequest.Method = "GET";
            // The decompressed result is buffered whole in memory. ToArray copies it out after the
            // HTTP and gzip streams are closed.
            var resultStream = new MemoryStream();
            using (var httpResponse = (HttpWebResponse) await httpRequest.GetResponseAsync())
            using (Stream dataStream = httpResponse.GetResponseStream())
            using (var zipStream = new GZipStream(dataStream, CompressionMode.Decompress))
                await zipStream.CopyToAsync(resultStream);

            return resultStream.ToArray();
        }
    }
}
