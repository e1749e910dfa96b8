/*
 * Downloads scene thumbnails through the session's asset downloader, decodes the base64 response
 * into image bytes and uploads new scene thumbnails through the team API. Concurrent requests for
 * the same scene share one download task, which is removed once it completes. The team API comes
 * from the session whenever a user session is set, so uploads fail until that event has fired.
 */
using Entities.Helper;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BeldaRel
{
    [CLSCompliant(false)]
    public class SceneAssetDownloader : ISceneAssetDownloader
    {
        private readonly Session _session;
        private readonly AssetDownloader _assetDownloader;
        private TeamApi _teamApi;
        /// <summary>
        /// An entry exists only while its download is running, so this merges concurrent requests
        /// for a scene rather than caching finished thumbnails.
        /// </summary>
        private readonly ConcurrentDictionary<SceneId, Task<byte[]>> _currentSceneThumbnailDownloadingTasks = new ConcurrentDictionary<SceneId, Task<byte[]>>();
        private ILogger _logger;
        public SceneAssetDownloader(ILogger logger, Session session)
        {
            _logger = logger.ForContext<SceneAssetDownloader>();
            _session = session;
            _assetDownloader = session.assetDownloader;
            // The TeamApi is refreshed each time the session sets a user, and until then
            // UploadSceneThumbnailAsync throws.
            _session.onUserSessionSet += Session_OnUserSessionSet;
        }

        /// <summary>
        /// Download the thumbnail of the given scene as a byte[]. Will return an empty array if nothing could be downloaded.
        /// </summary>
        /// <param name="scene"></param>
        /// <returns></returns>
        public async Task<byte[]> GetThumbnailForScene(RmpScene scene)
        {
            // A concurrent caller for the same scene awaits the running task and gets the same
            // array, or the same exception.
            if (_currentSceneThumbnailDownloadingTasks.TryGetValue(scene.scene_id, out var cachedDownloadFileTask)) return await cachedDownloadFileTask;

            Task<byte[]> downloadAndDecodeThumbnailTask = DownloadThumbnailAndDecodeIntoJpg(scene.scene_id);
            // If another caller adds an entry between the lookup and this line, TryAdd returns
            // false and this call simply awaits its own task.
            _currentSceneThumbnailDownloadingTasks.TryAdd(scene.scene_id, downloadAndDecodeThumbnailTask);
            byte[] thumbnailJpgByteArray;
            try
            {
                thumbnailJpgByteArray = await downloadAndDecodeThumbnailTask;
            }
            finally
            {
                // The entry is removed in finally so that a failed download is not reused and the
                // next call starts a fresh download.
                _currentSceneThumbnailDownloadingTasks.TryRemove(scene.scene_id, out _);
            }
            return thumbnailJpgByteArray;
        }

        public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer)
        {
            if (_teamApi == null)
            {
                throw new ArgumentNullException(nameof(_teamApi));
            }

            // The image is sent as base64 text inside the thumbnail input, flagged as a scene
            // thumbnail.
            var base64String = Convert.ToBase64String(buffer);
            return _teamApi.UploadSceneOrProjectThumbnail(new RmpProjectSceneThumbnailInput()
            {
                project_id = projectId,
                scene_id = sceneId,
                is_scene_thumb = true,
                team_id = teamId,
                base64_string = base64String
            }, false);
        }

        private async Task<byte[]> DownloadThumbnailAndDecodeIntoJpg(SceneId sceneId)
        {
            string thumbnailUrl = _session.GetThumbnailURLForScene(sceneId);
            byte[] thumbnailBase64AsByteArray = await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(async (tokenSource) =>
            {
                return await _assetDownloader.DownloadFileFromUrlAsync(thumbnailUrl, tokenSource.Token, false);
            });
            // A null download result becomes an empty array, matching the documented result of
            // GetThumbnailForScene.
            if (thumbnailBase64AsByteArray == null) return Array.Empty<byte>();

            // The response body is base64 text, and it is decoded here into the raw image bytes.
            byte[] thumbnailJpg = WebUtilities.DecodeBase64ByteArrayToByteArray(thumbnailBase64AsByteArray);
            return thumbnailJpg;
        }

        private void Session_OnUserSessionSet(object sender, EventArgs eventArgs)
        {
            _teamApi = _session.teamApi;
        }
    }
}
