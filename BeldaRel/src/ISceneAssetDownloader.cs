/*
 * Contract for fetching a scene's thumbnail bytes and for uploading a thumbnail buffer for a scene
 * within a project and team.
 */
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace BeldaRel {
    public interface ISceneAssetDownloader {
        Task<byte[]> GetThumbnailForScene(RmpScene scene);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync (SceneId sceneId,  ProjectId projectId, TeamId teamId, byte[] buffer);
    }
}
