/*
 * Declares the asynchronous contract for storing a team's dashboard: loading all of it at once
 * with progress, creating, changing and removing projects and scenes, copying sample scenes, and
 * moving scene thumbnails as bytes. Most calls take the TeamId as a parameter, so the signatures
 * do not tie one instance to a single team.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence
{
    /// <summary>
    /// Store of one team's projects and scenes (local SQLite or the backend).
    /// </summary>
    public interface IDashboardPersistence : IDisposable
    {
        Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress);
        Task<RmpProject> CreateProject(TeamId teamId, RmpProject project);
        Task UpdateProject(TeamId teamId, RmpProject rmpProject);
        Task DeleteProject(TeamId teamId, RmpProject rmpProject);
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene);
        /// <summary>
        /// Takes only the scene, unlike CreateScene and DeleteScene, so the RmpScene itself must
        /// carry whatever identifies it.
        /// </summary>
        Task UpdateScene(RmpScene rmpScene);
        Task DeleteScene(TeamId teamId, RmpScene rmpScene);
        Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene);
        Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene);
        /// <summary>
        /// Returns a URL string synchronously and is the only member here that is not a Task;
        /// DownloadFileFromUrlAsync then fetches the bytes from such a URL.
        /// </summary>
        string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId);
        Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer);
        /// <summary>
        /// The rename and mark calls from here down take the project or scene record without a
        /// TeamId.
        /// </summary>
        Task RenameProject(RmpProject project, string projectName);
        Task MarkProjectDeleted(RmpProject project);
        Task RenameScene(RmpScene scene, string sceneName);
        Task MarkProjectAndSceneAsModified(RmpProject project, RmpScene scene);
        Task MarkSceneDeleted(RmpScene scene);
    }
}
