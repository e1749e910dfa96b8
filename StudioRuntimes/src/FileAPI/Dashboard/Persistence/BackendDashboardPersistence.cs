/*
 * Backs the dashboard with a remote session: LoadData fetches a team's projects with their scenes,
 * drops anything tagged with another team, and refills one shared DashboardData instance while
 * reporting progress. The create, update, delete, copy and thumbnail methods forward to the
 * session, mostly after checking that the item's team matches the given team. MarkProjectDeleted
 * and MarkSceneDeleted send a deleted, timestamped copy and mirror the change onto the caller's
 * object only after the session call completes. Rename and modify-marking calls throw
 * NotSupportedException.
 */
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.Syncing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Session = BeldaRel.Session;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence
{
    public class BackendDashboardPersistence : IDashboardPersistence, IDisposable
    {
        /// <summary>
        /// Shared by every call to GetFactory, so the factory is built only once.
        /// </summary>
        private static IDashboardPersistenceFactory s_dashboardPersistenceFactoryInstance;
        private readonly ILogger _logger;
        private readonly Session _session;

        public static IDashboardPersistenceFactory GetFactory(ILogger logger, Session session)
        {
            // The factory captures the logger and session from the first call; later calls get
            // that same factory even if they pass different arguments. Each persistence the
            // factory creates is a new instance over that first session.
            return s_dashboardPersistenceFactoryInstance ??= new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                t => Task.FromResult(new BackendDashboardPersistence(logger, session)));
        }

        /// <summary>
        /// One instance per persistence object; LoadData clears and refills it rather than
        /// replacing it, so anything holding this reference sees the reloaded data.
        /// </summary>
        public DashboardData dashboardData { get; } = new();

        public BackendDashboardPersistence(ILogger logger, Session session)
        {
            _logger = logger.ForContext<BackendDashboardPersistence>();
            _session = session;
        }

        /// <summary>
        /// Holds nothing to release, and does not dispose the session it was given.
        /// </summary>
        public void Dispose()
        {
        }

        public async Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress)
        {
            _logger.Information("Getting list of projects with scenes");
            List<RmpProjectWithScenesDTO> projectsWithScenes = await _session.ListProjectsWithScenes(teamId);

            _logger.Information("{numberOfProjects} projects fetched.", projectsWithScenes.Count);

            // The session may return projects from other teams; they are logged and removed so
            // that only the requested team's projects reach dashboardData.
            if (projectsWithScenes.Any(x => x.TeamId != teamId))
            {
                _logger.Debug("[VALIDATION] There are projects from other teams.");
                _logger.Debug("[VALIDATION] Skipping projects from other teams.");
                projectsWithScenes = projectsWithScenes.Where(x => x.TeamId == teamId).ToList();
            }

            progress?.Report(0.2f);
            
            var progressStep = 0.4f / projectsWithScenes.Count + 1f;
            var progressValue = 0.2f;

            progress?.Report(progressValue);
            // Cleared only after the fetch succeeds, so a failed fetch leaves the previous
            // contents in place.
            dashboardData.Clear();
            dashboardData.projects.AddRange(projectsWithScenes.Select(RmpProject.FromDTO));
            
            // Splits the 0.2 to 0.5 progress range across projects: with 3 projects the step is
            // 0.1, so the loop reports 0.3, 0.4 and 0.5 before the final 1.0. With no projects the
            // step is infinite, but the loop never runs and only 1.0 follows.
            progressStep = 0.3f / dashboardData.projects.Count;
            
            foreach (var projectWithScenes in projectsWithScenes)
            {
                List<RmpScene> scenes = projectWithScenes.Scenes;
                
                // Scenes are filtered per project by team too, so a project can end up with fewer
                // scenes than the session returned, or none.
                if (scenes.Any(x => x.team_id != teamId))
                {
                    _logger.Debug("[VALIDATION] There are scenes from other teams for project: {project}.", projectWithScenes.ProjectId);
                    _logger.Debug("[VALIDATION_FIX] Ignoring scenes from other teams.");
                    scenes = scenes.Where(x => x.team_id == teamId).ToList();
                }
                
                _logger.Verbose("Adding {NumberOfScenes} scenes to project {ProjectId}", scenes.Count, projectWithScenes.ProjectId);
                foreach (var scene in scenes)
                    _logger.Verbose(" ... adding scene {@Scene}", scene);
                
                // Keyed by project id, with the scenes wrapped in an EventList.
                dashboardData.projectScenes.Add(projectWithScenes.ProjectId, new Entities.Abstractions.Generics.EventList<RmpScene>(scenes));
                
                progressValue += progressStep;
                progress?.Report(progressValue);
            }
            
            progress?.Report(1.0f);
            
            return dashboardData;
        }

        public Task<RmpProject> CreateProject(TeamId teamId, RmpProject project)
        {
            // Each team check throws before any session call, so a mismatched item never reaches
            // the backend.
            if (project.team_id != teamId) throw new InvalidOperationException("Team mismatch");
            return _session.CreateProject(teamId, project, true);
        }

        public async Task DeleteProject(TeamId teamId, RmpProject rmpProject)
        {
            if (rmpProject.team_id != teamId) throw new InvalidOperationException("Team mismatch");
            // Deletion goes through UpdateProject with the flag set to true, as CreateProject and
            // MarkProjectDeleted also pass true.
            await _session.UpdateProject(teamId, rmpProject, true);
        }

        public Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
        {
            if (rmpScene.team_id != teamId) throw new InvalidOperationException("Team mismatch");
            return _session.CreateScene(teamId, rmpScene, true);
        }

        public async Task DeleteScene(TeamId teamId, RmpScene scene)
        {
            if (scene.team_id != teamId) throw new InvalidOperationException("Team mismatch");
            await _session.UpdateScene(scene, true);
        }

        public Task UpdateProject(TeamId teamId, RmpProject rmpProject)
        {
            if (rmpProject.team_id != teamId) throw new InvalidOperationException("Team mismatch");
            return _session.UpdateProject(teamId, rmpProject, false);
        }

        public Task UpdateScene(RmpScene rmpScene)
        {
            return _session.UpdateScene(rmpScene, false);
        }
        
        public async Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene)
        {
            // Passes null as the project id, whereas CopySampleSceneToProject passes its target
            // project; the copy starts from the sample scene's id.
            return await _session.CopySampleAssetsToNewScene(teamId, null, scene.scene_id);
        }
        public async Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene)
        {
            return await _session.CopySampleAssetsToNewScene(teamId, targetProjectId, scene.scene_id);
        }

        public string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            // Only the scene id reaches the session; the team and project ids are ignored.
            return _session.GetThumbnailURLForScene(sceneId);
        }
        
        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken)
        {
            return _session.assetDownloader.DownloadFileFromUrlAsync(fileUrl, cancellationToken, false);
        }

        public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
        {
            // The raw bytes are sent as a Base64 string and flagged as a scene thumbnail, not a
            // project thumbnail.
            return _session.teamApi.UploadSceneOrProjectThumbnail(
                new RmpProjectSceneThumbnailInput
                {
                    project_id = projectId,
                    scene_id = sceneId,
                    is_scene_thumb = true,
                    team_id = teamId,
                    base64_string = Convert.ToBase64String(buffer)
                }, true);
        }

        public Task RenameProject(RmpProject project, string projectName)
        {
            throw new NotSupportedException();
        }

        public async Task MarkProjectDeleted(RmpProject project)
        {
            // Works on a copy so that the caller's project stays unchanged if the session call
            // throws.
            var projectToDelete = new RmpProject();
            projectToDelete.UpdateFrom(project);
            projectToDelete.SetDeleted(true);
            projectToDelete.last_modified = TimestampHelper.GetUnixNow();
            await _session.UpdateProject(projectToDelete.team_id, projectToDelete, true);
            // Copies back the same timestamp that was sent, so local and remote last_modified
            // match.
            project.last_modified = projectToDelete.last_modified;
            project.SetDeleted(true);
        }

        public Task MarkProjectAndSceneAsModified(RmpProject project, RmpScene scene)
        {
            throw new NotSupportedException();
        }

        public Task RenameScene(RmpScene scene, string sceneName)
        {
            throw new NotSupportedException();
        }

        public async Task MarkSceneDeleted(RmpScene scene)
        {
            // Same copy, send, then mirror order as MarkProjectDeleted.
            var sceneToDelete = new RmpScene();
            sceneToDelete.UpdateFrom(scene);
            sceneToDelete.SetDeleted(true);
            sceneToDelete.last_modified = TimestampHelper.GetUnixNow();
            await _session.UpdateScene(sceneToDelete, true);
            scene.last_modified = sceneToDelete.last_modified;
            scene.SetDeleted(true);
        }

        public void UpdateSampleScenes(List<RmpScene> sampleScenes)
        {
            // Replaces the sample scene list in place, keeping the list instance that
            // dashboardData already holds.
            dashboardData.sampleScenes.Clear();
            dashboardData.sampleScenes.AddRange(sampleScenes);
        }
    }
}
