/*
 * Declares the contract for a team's dashboard data: projects and scenes, their creation, update,
 * deletion and copying, thumbnails and sample scenes, with an event for each kind of change. Most
 * mutating methods take a TeamId, a raiseSync flag and an optional StudioRuntimeTask progressor.
 * The list and count queries leave out deleted items by default. The interface extends
 * IProgressionAPI and IDisposable, so an implementation also reports progress and is disposed by
 * its owner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Dashboard
{
    public interface IDashboardAPI : IProgressionAPI, IDisposable
    {
        /// <summary>
        /// Carries RaiseSyncEventArgs rather than an entity, unlike the add, delete and update
        /// events, which hand over the RmpScene or RmpProject concerned.
        /// </summary>
        event EventHandler<RaiseSyncEventArgs> onSyncRequested;
        event EventHandler<RmpScene> onSceneAdded;
        event EventHandler<RmpScene> onSceneDeleted;
        event EventHandler<RmpScene> onSceneUpdated;
        event EventHandler<RmpProject> onProjectAdded;
        event EventHandler<RmpProject> onProjectDeleted;
        event EventHandler<RmpProject> onProjectUpdated;
        event EventHandler<EventArgs> onDashboardDataLoaded;

        DashboardData dashboardData { get; }

        void SetUserId(UserId userId);
        Task ImportScene(string persistencePath, string sceneSourcePath, TeamId teamId, ProjectId projectId, UserId createdByUserId);
        Task<bool> IsSceneAvailableOffline(IScenePersistenceFactory scenePersistenceFactory, RmpScene scene);
        void RaiseDashboardDataLoaded();
        Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null);
        Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progress = null);
        /// <summary>
        /// Has the same three leading parameters as the overload above, whose progress is optional.
        /// A call with exactly these three arguments binds here, because C# prefers the candidate
        /// that needs no default values. The RmpScene-returning overload is reached only by passing
        /// a progress argument.
        /// </summary>
        Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene);
        Task LoadData(TeamId teamId);
        /// <summary>
        /// A call with only a TeamId binds to the one-parameter overload, because this one needs a
        /// progress argument; raiseOnDashboardDataLoaded defaults to true.
        /// </summary>
        Task LoadData(TeamId teamId, IProgress<float> progress, bool raiseOnDashboardDataLoaded = true);
        /// <summary>
        /// raiseSync has no default here, so CreateProject(teamId, name) always resolves to the
        /// string overload below.
        /// </summary>
        Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null);
        Task<RmpProject> CreateProject(TeamId teamId, string projectName, ProjectId projectId = null, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task<RmpProject> CreateDefaultProject(TeamId teamId, StudioUser creator, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task DeleteProject(TeamId teamId, ProjectId projectId, bool raiseSync, StudioRuntimeTask progressor = null);
        /// <summary>
        /// A literal null as the third argument matches both this string overload and the RmpScene
        /// one below and does not compile, so such a call must cast it.
        /// </summary>
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, string sceneName, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false, UserId createdByUserId = null);
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene scene, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false);
        Task<RmpScene> CopyScene(string persistencePath, RmpScene sourceScene, string sceneName, TeamId toTeamId, ProjectId toProjectId, UserId toCreatedByUserId);
        Task<bool> DeleteScene(TeamId teamId, ProjectId projectId, SceneId sceneId, bool raiseSync, StudioRuntimeTask progressor = null);
        Task UpdateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null);
        Task UpdateScene(TeamId teamId, RmpScene scene, bool raiseSync, StudioRuntimeTask progressor = null);
        /// <summary>
        /// excludedDeleted defaults to true, as do the excludeDeleted flags of the project queries,
        /// so deleted items are returned only when false is passed.
        /// </summary>
        List<RmpScene> GetAllScenes(bool excludedDeleted = true);
        List<RmpScene> GetProjectScenes(ProjectId projectId, bool excludedDeleted = true);
        RmpScene GetSceneFromId(ProjectId projectId, SceneId sceneId);
        bool TryGetSceneFromId(ProjectId projectId, SceneId sceneId, out RmpScene scene);
        string GetSceneNameFromId(ProjectId projectId, SceneId sceneId);
        List<RmpProject> GetProjects(bool excludeDeleted = true);
        RmpProject GetProjectFromId(ProjectId projectId, bool excludeDeleted = true);
        bool TryGetProjectFromId(ProjectId projectId, out RmpProject project, bool excludeDeleted = true);
        bool TryGetFirstValidProject(UserId userId, out RmpProject project);
        string GetProjectNameFromId(ProjectId projectId);
        int GetProjectsCount(bool excludeDeleted = true, UserId createdByUserId = null);
        int GetProjectSceneCount(ProjectId projectId, bool excludeDeleted = true, UserId createdByUserId = null);
        bool CanModifyOrDeleteAsset(StudioUser user, RmpAssetBase asset);
        void Attach(SceneAPI sceneAPI);
        void Detach(SceneAPI sceneAPI);
        Task RenameProject(RmpProject project, string newName);
        Task RenameScene(RmpScene scene, string newName);
        void ClearData();
        Task<string> GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId);
        /// <summary>
        /// The only member here that takes a CancellationToken, so its caller can stop a long
        /// download.
        /// </summary>
        Task<byte[]> DownloadFileFromUrlAsync(TeamId teamId, string thumbnailUrl, CancellationToken cancellationToken);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer);
        bool IsSampleScenesLoaded();
        void UpdateSampleScenes(List<RmpScene> sampleScenes);
        Task PermanentlyDeleteProject(RmpProject rmpProject);
    }
}
