/*
 * Keeps an in-memory cache of a team's projects and their scenes, and sends every create, update,
 * copy and delete through a persistence object that the factory builds for the given team. Most
 * mutating methods follow one order: check the request against the cache, report progress, call
 * persistence, update the cache, raise the matching change event, then raise onSyncRequested if
 * asked. LoadData replaces the cache wholesale, and the Get and TryGet lookups read only that
 * cache. A SceneAPI can be attached so that its sync requests mark the owning project and scene as
 * modified, retrying on SQLite errors, and are then re-raised here as a scene update and a new
 * sync request. SetUserId should be called before creating anything, because userId is the default
 * creator.
 */
using Entities.Abstractions.Generics;
using Polly;
using Polly.Retry;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Dashboard.Persistence;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Syncing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TaskManagement;

namespace StudioRuntimes.FileAPI.Dashboard
{
    /// <summary>
    /// Inherits from ProgressionAPI, whose progressors collection the obsolete LoadData overload
    /// uses to register its loading task while it runs.
    /// </summary>
    public class DashboardAPI : ProgressionAPI, IDashboardAPI
    {
        #region Members

        /// <summary>
        /// The single cache instance, created once and never replaced, so the dashboardData
        /// property returns the same object across Clear and reload. Every project added through
        /// LoadData or CreateProject also gets a projectScenes entry under its id, which lets the
        /// scene methods index projectScenes directly once the project lookup succeeds.
        /// </summary>
        private readonly DashboardData _dashboardData = new DashboardData();
        private readonly ILogger _logger;
        private readonly IDashboardPersistenceFactory _dashboardPersistenceFactory;
        /// <summary>
        /// Built on the first call to MarkProjectAndSceneAsModified and reused for every later
        /// call.
        /// </summary>
        private AsyncRetryPolicy _markProjectAndSceneAsModifiedPolicy = null;

        #endregion

        #region Events

        /// <summary>
        /// Raised after a local change so listeners can sync it; the arguments carry the team and,
        /// where relevant, the project and scene ids.
        /// </summary>
        public event EventHandler<RaiseSyncEventArgs> onSyncRequested;
        public event EventHandler<RmpScene> onSceneAdded;
        public event EventHandler<RmpScene> onSceneDeleted;
        public event EventHandler<RmpScene> onSceneUpdated;
        public event EventHandler<RmpProject> onProjectAdded;
        public event EventHandler<RmpProject> onProjectDeleted;
        public event EventHandler<RmpProject> onProjectUpdated;
        public event EventHandler<EventArgs> onDashboardDataLoaded;

        #endregion

        #region Properties

        public DashboardData dashboardData => _dashboardData;
        /// <summary>
        /// Default created_by for new projects, and for new scenes when no creator is given; it
        /// stays null until SetUserId runs.
        /// </summary>
        protected UserId userId { get; private set; }

        #endregion

        #region Constructor / Destructor

        public DashboardAPI(ILogger logger,
            IDashboardPersistenceFactory dashboardPersistenceFactory)
        {
            // Log entries from this class are tagged with the DashboardData type as their source
            // context.
            _logger = logger.ForContext<DashboardData>();
            _dashboardPersistenceFactory = dashboardPersistenceFactory;
        }

        public void Dispose()
        {
        }

        #endregion

        #region Public Methods

        public void SetUserId(UserId userId)
        {
            this.userId = userId;
        }

        /// <summary>
        /// The scene record is created first, without a sync, so that a scene id exists for the
        /// import to write under. The sync request goes out only after the source data has been
        /// imported. Because CreateScene receives a null creator, the record's created_by falls
        /// back to the userId field, while the import itself receives createdByUserId.
        /// </summary>
        public async Task ImportScene(string persistencePath, string sceneSourcePath, TeamId teamId, ProjectId projectId, UserId createdByUserId)
        {
            var scene = await CreateScene(teamId, projectId, "Imported Scene", raiseSync: false, createdByUserId: null);

            await Scene.Persistence.SQLiteScenePersistence.ImportScene(
                persistencePath,
                sceneSourcePath,
                teamId,
                projectId,
                scene.scene_id,
                createdByUserId);

            onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(scene.team_id, scene.project_id, scene.scene_id, true, null));
        }

        /// <summary>
        /// Equal created_at and last_modified means the scene was never modified, so it counts as
        /// available without touching persistence. Otherwise local data is checked first, and the
        /// remote sync state is queried only when no local data exists.
        /// </summary>
        public async Task<bool> IsSceneAvailableOffline(IScenePersistenceFactory scenePersistenceFactory, RmpScene scene)
        {
            // It was created but never modified
            if (scene.created_at == scene.last_modified)
                return true;

            var scenePersistence = await scenePersistenceFactory.Create(scene.team_id, scene.project_id, scene.scene_id);

            // Local or remote file exists.
            bool available = await scenePersistence.HasLocalData();

            if (!available)
            {
                available = await scenePersistence.IsSynced();
            }

            return available;
        }

        /// <summary>
        /// Pairs with LoadData called with raiseOnDashboardDataLoaded set to false, so the caller
        /// can raise the event once its own later loading is done.
        /// </summary>
        public void RaiseDashboardDataLoaded()
        {
            onDashboardDataLoaded?.Invoke(this, EventArgs.Empty);
        }

        [Obsolete]
        public async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null)
        {
            // Uses the first project in the cache, deleted or not, for which IsSampleProject is
            // true.
            var samplesProject = _dashboardData.projects.FirstOrDefault(x => x.IsSampleProject());
            progress?.Report(0.2f);

            // When no sample project exists, one is created and synced first, so the copy always
            // has a target project id.
            if (samplesProject == null)
            {
                // Create new project if there are non.
                samplesProject = await CreateProject(
                    teamId: teamId,
                    projectName: "My sample scenes",
                    projectId: null,
                    raiseSync: true,
                    progressor: null);
                progress?.Report(0.4f);
            }

            return await CopySampleSceneToProject(teamId, samplesProject.project_id, rmpScene, progress);
        }

        [Obsolete]
        public async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progress = null)
        {
            progress?.Report(0.4f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var copiedResults = await dashboardPersistence.CopySampleSceneToProject(teamId, projectId, rmpScene);
            progress?.Report(0.8f);

            // A result missing either its destination project or its destination scene is rejected
            // here. The persistence copy has already run by then, but nothing is added to the
            // cache and no event is raised.
            if (!CopiedSampleSceneIsValid(copiedResults))
                throw new Exception("Copied sample scene did not validate");

            // The cached scene is a new RmpScene filled from destination_scene through UpdateFrom,
            // and this instance is the one added to the project's list and passed to onSceneAdded.
            var newScene = new RmpScene();
            newScene.UpdateFrom(copiedResults.destination_scene);
            _dashboardData.projectScenes[projectId].Add(newScene);
            
            onSceneAdded?.Invoke(this, newScene);
            progress?.Report(1.0f);
            return newScene;
        }

        /// <summary>
        /// Returns the raw persistence result with no validation, no cache update and no events;
        /// callers must handle all three themselves.
        /// </summary>
        public async Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            return await dashboardPersistence.CopySampleSceneToProject(teamId, projectId, rmpScene);
        }

        private bool CopiedSampleSceneIsValid(RmpCopySampleAssetsResult result)
        {
            if (result.destination_project == null)
                return false;
            if (result.destination_scene == null)
                return false;

            _logger.Verbose($"[{nameof(CopiedSampleSceneIsValid)}] : is true");
            return true;
        }

        /// <summary>
        /// Wraps the newer overload in a StudioRuntimeTask that stays in progressors while loading
        /// runs. A failure is logged as fatal and rethrown, and the finally block removes the task
        /// in every case.
        /// </summary>
        [Obsolete]
        public async Task LoadData(TeamId teamId)
        {
            StudioRuntimeTask loadingTeamDataProgressor = new StudioRuntimeTask("Loading team data", StudioRuntimeTaskId.LoadingTeamData);
            progressors.Add(loadingTeamDataProgressor);
            try
            {
                await LoadData(teamId, loadingTeamDataProgressor, true);
                progressors.Remove(loadingTeamDataProgressor);
            }
            catch (Exception exception)
            {
                _logger.Fatal(exception, "Failed to load data.s");
                throw;
            }
            finally
            {
                progressors.Remove(loadingTeamDataProgressor);
            }
        }

        // Note: Due to multi-thread loading we won't raise the event for all listeners,
        // if caller thread wants to return earlier we call LoadData then we call 'RaiseDashboardDataLoaded'
        // later on when the rest of the computation is done. For example we load user data conditionally
        // If we would have raised the event it could invoke an handler in the wrong order that need user data
        // that is not already loaded.
        public async Task LoadData(TeamId teamId, IProgress<float> progress, bool raiseOnDashboardDataLoaded = true)
        {
            // Progress starts at 0.1 here; the same progress object is then passed to persistence,
            // which reports the rest.
            progress?.Report(0.1f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var data = await dashboardPersistence.LoadData(teamId, progress);
            // The cache is cleared only after persistence has returned, so a failed load leaves
            // the previous data in place.
            _dashboardData.Clear();
            
            foreach (var project in data.projects)
            {
                // Each project gets its own scene list, empty when the loaded data has no scenes
                // for it. Scenes keyed by a project id that is missing from data.projects are
                // never added.
                EventList<RmpScene> scenes = new EventList<RmpScene>();
                if (data.projectScenes.TryGetValue(project.project_id, out var outScenes))
                    scenes.AddRange(outScenes);

                _dashboardData.projectScenes.Add(project.project_id, scenes);
                _dashboardData.projects.Add(project);
            }

            if (raiseOnDashboardDataLoaded)
            {
                onDashboardDataLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The duplicate check runs against the whole cache, deleted projects included, and a clash
        /// is logged and thrown before persistence is called. The project that persistence returns,
        /// not the argument, is what gets cached, raised and returned.
        /// </summary>
        public async Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            if (_dashboardData.projects.Find(x => x.project_id == project.project_id) != null)
                throw NewExceptionAndLogError($"{GetType().Name}.CreateProject - Trying to add a project but project id already exists:{project.name}");

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var createdProject = await dashboardPersistence.CreateProject(teamId, project);
            _dashboardData.projects.Add(createdProject);
            // Registers an empty scene list at once, so CreateScene can index projectScenes for
            // this project straight away.
            _dashboardData.projectScenes.Add(createdProject.project_id, new EventList<RmpScene>());
            progressor?.Report(0.8f);
            onProjectAdded?.Invoke(this, createdProject);

            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, createdProject.project_id));

            progressor?.Report(0.9f);
            return createdProject;
        }

        /// <summary>
        /// created_at and last_modified both take the same Unix timestamp, and a fresh ProjectId is
        /// generated when none is passed.
        /// </summary>
        public Task<RmpProject> CreateProject(TeamId teamId, string projectName, ProjectId projectId = null, bool raiseSync = true, StudioRuntimeTask progressor = null)
        {
            var now = SyncingHelper.GetUnixNow();

            var project = new RmpProject
            {
                created_by = userId,
                team_id = teamId,
                project_id = projectId ?? ProjectId.New(),
                name = projectName,
                created_at = now,
                last_modified = now,
            };

            return CreateProject(teamId, project, raiseSync);
        }
        
        public Task<RmpProject> CreateDefaultProject(TeamId teamId, StudioUser creator, bool raiseSync = true, StudioRuntimeTask progressor = null)
        {
            // The name uses the creator's first name in the form "<firstName>'s project" when
            // HasName is true, and "My first project" otherwise.
            string projectName = creator.HasName()
                ? $"{creator.firstName}'s project"
                : "My first project";
            return CreateProject(teamId, projectName, null, raiseSync, progressor);
        }

        /// <summary>
        /// Deletion is delegated to MarkProjectDeleted on the project's cached instance. The
        /// project is not removed from the cache here, and a project missing from the cache throws
        /// before any persistence call.
        /// </summary>
        public async Task DeleteProject(TeamId teamId, ProjectId projectId, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            var projectToDelete = _dashboardData.projects.Find(x => x.project_id == projectId);
            if (projectToDelete == null)
                throw new InvalidOperationException($"Project with Id: {projectId} not found.");

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            await dashboardPersistence.MarkProjectDeleted(projectToDelete);
            progressor?.Report(0.8f);
            onProjectDeleted?.Invoke(this, projectToDelete);

            if (raiseSync && onSyncRequested != null)
                onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId));
            progressor?.Report(0.9f);
        }

        public Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, string sceneName, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false, UserId createdByUserId = null)
        {
            // Equal created_at and last_modified mark the new scene as never modified, which
            // IsSceneAvailableOffline treats as available offline.
            var now = SyncingHelper.GetUnixNow();
            
            var scene = new RmpScene
            {
                created_by = createdByUserId ?? userId,
                team_id = teamId,
                project_id = projectId,
                scene_id = SceneId.New(),
                name = sceneName,
                created_at = now,
                last_modified = now,
            };

            return CreateScene(teamId, projectId, scene, raiseSync, null, isSystemOperation);
        }

        public async Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene scene, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false)
        {
            // The scene's own team must equal the given team, and the project must exist in the
            // cache under that team and id.
            if (scene.team_id != teamId)
                throw new InvalidOperationException(
                    $"Team mismatch for scene {scene.scene_id}. Current active team is ({teamId}) but the team ID for scene is ({scene.team_id}).");

            var project = _dashboardData.projects.Find(x => x.team_id == teamId && x.project_id == projectId);
            if (project == null)
                throw new InvalidOperationException(
                    $"Trying to add a scene but project ({projectId}) not exists for team ({teamId})");

            // System operations may add scenes to projects that users cannot modify; all other
            // callers get an exception.
            if (!project.IsUserModifiable() && !isSystemOperation)
                throw new InvalidOperationException($"Trying to add a scene to a non-user-modifiable project ({projectId})");

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var rmpScene = await dashboardPersistence.CreateScene(teamId, projectId, scene);
            // The cache is updated only after persistence succeeds, and it holds the instance
            // persistence returned.
            _dashboardData.projectScenes[projectId].Add(rmpScene);
            progressor?.Report(0.8f);

            // Handler failures are logged and swallowed, because the scene is already persisted
            // and cached, and a throwing listener must not make the creation look failed.
            try
            {
                onSceneAdded?.Invoke(this, rmpScene);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to handle 'onSceneAdded'");
            }

            if (raiseSync && onSyncRequested != null)
            {
                // Sync handler failures are logged and swallowed for the same reason.
                try
                {
                    onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId, rmpScene.scene_id));
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Failed to handle 'onSyncRequested'");
                }
            }

            progressor?.Report(0.9f);

            return rmpScene;
        }

        // Note: Do not support copy between teams.
        public async Task<RmpScene> CopyScene(
            string persistencePath,
            RmpScene sourceScene, 
            string sceneName, 
            TeamId toTeamId, 
            ProjectId toProjectId,
            UserId toCreatedByUserId)
        {
            // The source and target teams must match; the new record keeps the source team,
            // project and scene ids so that the copy's origin can be traced.
            if (sourceScene.team_id != toTeamId)
                throw new NotSupportedException("Copying between teams is not yet supported!");

            // The timestamp comes from TimestampHelper, unlike the other creation paths, which use
            // SyncingHelper.
            var localTimestamp = TimestampHelper.GetUnixNow();

            // Create a temporary RmpScene representing the scene to be copied
            var tempScene = new RmpScene
            {
                created_by = toCreatedByUserId ?? userId, 
                team_id = toTeamId, 
                project_id = toProjectId,
                scene_id = SceneId.New(),
                source_team_id = sourceScene.team_id, 
                source_project_id = sourceScene.project_id,
                source_scene_id = sourceScene.scene_id,
                name = sceneName,
                created_at = localTimestamp,
                last_modified = localTimestamp
            };

            // The record is created without a sync, so no sync request goes out before its data
            // has been copied in.
            var copiedScene = await CreateScene(tempScene.team_id, tempScene.project_id, tempScene, raiseSync : false);

            await SQLiteScenePersistence.CopyScene(
                persistencePath, 
                sourceScene, 
                copiedScene);

            if (onSyncRequested != null)
            {
                // A single sync request follows the data copy, with the same true flag that
                // ImportScene passes.
                onSyncRequested(this, new RaiseSyncEventArgs(copiedScene.team_id, copiedScene.project_id, copiedScene.scene_id, true, null));
            }

            return copiedScene;
        }

        public async Task<bool> DeleteScene(TeamId teamId, ProjectId projectId, SceneId sceneId, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            // Requires the project to be in the cache and the scene to be in that project's list,
            // deleted entries included; otherwise InvalidOperationException is thrown.
            var project = _dashboardData.projects.Find(x => x.project_id == projectId);
            if (project == null)
                throw new InvalidOperationException($"Project with Id: {projectId} not found.");

            var scene = _dashboardData.projectScenes[projectId].Find(x => x.scene_id == sceneId);
            if (scene == null)
                throw new InvalidOperationException($"Scene with Id: '{sceneId}' not found.");

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // Deletion is delegated to MarkSceneDeleted, and the scene stays in the cache. The
            // method returns true on success and reports every failure as an exception.
            await dashboardPersistence.MarkSceneDeleted(scene);
            progressor?.Report(0.8f);
            onSceneDeleted?.Invoke(this, scene);

            if (raiseSync && onSyncRequested != null)
                onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId, sceneId));
            progressor?.Report(0.9f);

            return true;
        }

        public async Task UpdateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            if (teamId == null)
                throw new ArgumentNullException(nameof(teamId));

            if (project == null)
                throw new ArgumentNullException(nameof(project));

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // The cached project is matched by its ID property, not project_id.
            var rmpProject = _dashboardData.projects.Find(x => x.ID == project.ID);
            if (rmpProject == null)
                throw new InvalidOperationException($"Project wit Id:{project.project_id} not found");

            // The cached instance is changed before persistence runs, so if UpdateProject throws,
            // the cache still holds the new values. Both events carry the cached instance, not the
            // argument.
            rmpProject.UpdateFrom(project);
            await dashboardPersistence.UpdateProject(teamId, rmpProject);
            onProjectUpdated?.Invoke(this, rmpProject);

            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, rmpProject.project_id));
            progressor?.Report(0.8f);
        }

        public async Task UpdateScene(TeamId teamId, RmpScene scene, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            var project = _dashboardData.projects.Find(x => x.project_id == scene.project_id);
            if (project == null)
                throw new InvalidOperationException($"Project '{scene.project_id}' not found.");

            // Uses the same lookup rules as DeleteScene: the project must be found first, then the
            // scene in that project's list.
            var sceneToModify = _dashboardData.projectScenes[scene.project_id].Find(x => x.scene_id == scene.scene_id);
            if (sceneToModify == null)
                throw new InvalidOperationException($"Scene '{scene.scene_id}' not found.");

            progressor?.Report(0.1f);
            // The cache is changed before the persistence call, so a persistence failure still
            // leaves the new values in memory.
            sceneToModify.UpdateFrom(scene);
            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            await dashboardPersistence.UpdateScene(sceneToModify);
            onSceneUpdated?.Invoke(this, sceneToModify);

            // Send sync request with both team and project ids.
            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, project.project_id, scene.scene_id));
            progressor?.Report(0.8f);
        }

        /// <summary>
        /// With excludedDeleted true, every scene of a deleted project is skipped, even scenes that
        /// are not themselves marked deleted.
        /// </summary>
        public List<RmpScene> GetAllScenes(bool excludedDeleted = true)
        {
            List<RmpScene> allScenes = new List<RmpScene>();

            var projects = GetProjects(excludedDeleted);

            foreach (var project in projects)
            {
                var scenes = GetProjectScenes(project.project_id, excludedDeleted);

                foreach (var scene in scenes)
                {
                    allScenes.Add(scene);
                }
            }

            return allScenes;
        }

        public List<RmpScene> GetProjectScenes(ProjectId projectId, bool excludedDeleted = true)
        {
            // An unknown project throws rather than returning an empty list. Otherwise a new list
            // is built on each call, so callers may change it without touching the cache.
            if (!_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
                throw new ArgumentOutOfRangeException($"Could not find scenes in project {projectId}");

            return
                scenes.Where(x => !excludedDeleted || !(x.is_deleted))
                    .ToList();
        }

        public RmpScene GetSceneFromId(ProjectId projectId, SceneId sceneId)
        {
            if (projectId == null)
                throw new ArgumentNullException(nameof(projectId));

            if (sceneId == null)
                throw new ArgumentNullException(nameof(sceneId));

            // Throws when the project is unknown or the scene is not in its list, deleted scenes
            // included.
            if (!TryGetSceneFromId(projectId, sceneId, out var scene))
                throw new RmpResourceNotFoundException(sceneId.Value, sceneId.GetType().Name);

            return scene;
        }

        public bool TryGetSceneFromId(ProjectId projectId, SceneId sceneId, out RmpScene scene)
        {
            scene = null;
            // Returns false with scene set to null for an unknown project or scene; deleted scenes
            // are still found.
            if (!_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
                return false;

            scene = scenes.Find(x => x.scene_id == sceneId);

            if (scene == null)
                return false;

            return true;
        }

        public string GetSceneNameFromId(ProjectId projectId, SceneId sceneId)
        {
            var rmpScene = GetSceneFromId(projectId, sceneId);
            return rmpScene?.name;
        }

        public List<RmpProject> GetProjects(bool excludeDeleted = true)
        {
            // A project passes when deleted projects are allowed or its is_deleted flag is false;
            // the result is always a new list.
            return _dashboardData.projects.Where(x => !excludeDeleted || !(x.is_deleted)).ToList();
        }

        public RmpProject GetProjectFromId(ProjectId projectId, bool excludeDeleted = true)
        {
            if (projectId == null)
                throw new ArgumentNullException(nameof(projectId));

            // With excludeDeleted true, a deleted project is reported as not found.
            if (!TryGetProjectFromId(projectId, out var project, excludeDeleted))
                throw new RmpResourceNotFoundException(projectId.Value, projectId.GetType().Name);

            return project;
        }

        public bool TryGetProjectFromId(ProjectId projectId, out RmpProject project, bool excludeDeleted = true)
        {
            // The filtered copy is built first, so the lookup respects excludeDeleted.
            var projects = GetProjects(excludeDeleted);

            project = projects.Find(x => x.project_id == projectId);

            return project != null;
        }

        public bool TryGetFirstValidProject(UserId userId, out RmpProject project)
        {
            // When no project qualifies, the out value is a new empty RmpProject, not null.
            project = new RmpProject();

            // Only projects that are not deleted and that users can modify are candidates, in
            // cache order.
            var projects = GetProjects(true).Where(x => x.IsUserModifiable()).ToList();

            if (projects.Count == 0)
                return false;

            // try to find a project created by 'this user'
            project = projects.Find(x => x.created_by == userId);

            // if that fails, just select the first available project
            if (project == null)
            {
                project = projects.First();
            }

            return project != null;
        }

        public string GetProjectNameFromId(ProjectId projectId)
        {
            // Deleted projects are included, so a deleted project's name still resolves; an
            // unknown id throws.
            var rmpProject = GetProjectFromId(projectId, false);
            return rmpProject?.name;
        }

        public int GetProjectsCount(bool excludeDeleted = true, UserId createdByUserId = null)
        {
            // Both filters apply together. For example, with five projects of which two are
            // deleted and one of the remaining three was created by u1, excludeDeleted true with
            // u1 returns 1.
            var list = _dashboardData.projects.ToList();

            if (excludeDeleted)
                list = list.FindAll(x => !(x.is_deleted));

            if (createdByUserId != null)
                list = list.FindAll(x => x.created_by == createdByUserId);

            return list.Count;
        }

        // Scenes can only belong to projects so we need to accept project id
        public int GetProjectSceneCount(ProjectId projectId, bool excludeDeleted = true, UserId createdByUserId = null)
        {
            // An unknown project throws RmpResourceNotFoundException instead of returning zero.
            if (!_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
                throw new RmpResourceNotFoundException(projectId.Value, projectId.GetType().Name);

            var list = scenes.ToList();

            if (excludeDeleted)
                list = list.FindAll(x => !(x.is_deleted));

            if (createdByUserId != null)
                list = list.FindAll(x => x.created_by == createdByUserId);

            return list.Count;
        }

        public bool CanModifyOrDeleteAsset(StudioUser user, RmpAssetBase asset)
        {
            // The admin override applies only when the UseAdminEditDelete feature flag is on;
            // otherwise only the asset's creator may modify or delete it.
            if (Entities.Helper.FeatureFlags.TeamSharedScenes.UseAdminEditDelete && user.isAdmin)
                return true;

            return user.userId == asset.created_by;
        }

        public void Attach(SceneAPI sceneAPI)
        {
            // Each Attach adds one subscription, so attaching the same SceneAPI twice makes every
            // request run twice; Detach removes one subscription.
            sceneAPI.onSyncRequested += SceneAPI_onSyncRequested;
        }

        public void Detach(SceneAPI sceneAPI)
        {
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;
        }
        
        /// <summary>
        /// Being async void, this handler must catch everything itself, because no caller can
        /// observe its exceptions. Requests whose project, scene list or scene is missing from the
        /// cache are ignored.
        /// </summary>
        private async void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            try
            {
                var project = _dashboardData.projects.Find(x => x.project_id == e.project_id);
                if (project == null)
                    return;

                if (!_dashboardData.projectScenes.TryGetValue(e.project_id, out var scenes))
                    return;

                var scene = scenes.Find(x => x.scene_id == e.scene_id);
                if (scene == null)
                    return;

                // Note: We need scene prior re-raise 'onSceneUpdated' since it throws if scene is not correctly set when updating listener model.
                await MarkProjectAndSceneAsModified(e.team_id, project, scene);

                onSceneUpdated?.Invoke(this, scene);
                // Re-raised with the flag set to false and the original asset id, so the sync
                // request names the asset that triggered it.
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(scene.team_id, scene.project_id, scene.scene_id, false, e.asset_id));
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to update scene as modified.");
            }
        }

        private async Task MarkProjectAndSceneAsModified(TeamId teamId, RmpProject project, RmpScene scene)
        {
            if (_markProjectAndSceneAsModifiedPolicy == null)
                _markProjectAndSceneAsModifiedPolicy = Policy.Handle<Microsoft.Data.Sqlite.SqliteException>().WaitAndRetryAsync(3, (count) => TimeSpan.FromMilliseconds(count * 100));

            await _markProjectAndSceneAsModifiedPolicy.ExecuteAsync(async () =>
            {
                // Each attempt asks the factory for a new persistence object.
                var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
                await dashboardPersistence.MarkProjectAndSceneAsModified(project, scene);
            });
        }

        /// <summary>
        /// Attempts to rename an existing cloud project by its ID.<br/>
        /// </summary>
        /// <param name="project"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        /// <remarks>
        /// This operation will fail if the user is not associated with the team ID for the specified project.
        /// </remarks>
        public async Task RenameProject(RmpProject project, string newName)
        {
            // The name is not checked against the cache; persistence does the rename, and the
            // events carry the instance that was passed in.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(project.team_id);
            await dashboardPersistence.RenameProject(project, newName);
            onProjectUpdated?.Invoke(this, project);
            onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(project.team_id, project.project_id));
        }

        /// <summary>
        /// Attempts to rename an existing cloud scene by its ID.<br/>
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// This operation will fail if the user is not associated with the team ID for the scene's project.
        /// </remarks>
        public async Task RenameScene(RmpScene scene, string newName)
        {
            // Follows the same steps as RenameProject, with a scene-level sync request.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(scene.team_id);
            await dashboardPersistence.RenameScene(scene, newName);
            onSceneUpdated?.Invoke(this, scene);
            onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(scene.team_id, scene.project_id, scene.scene_id));
        }

        public void ClearData()
        {
            // Empties the cache without raising any event; lookups then fail until LoadData runs
            // again.
            _dashboardData.Clear();
        }

        public async Task<string> GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // Only the persistence lookup is awaited; the URL itself is returned synchronously by
            // persistence.
            return dashboardPersistence.GetThumbnailURLForScene(teamId, projectId, sceneId);
        }

        public async Task<byte[]> DownloadFileFromUrlAsync(TeamId teamId, string thumbnailUrl, CancellationToken cancellationToken)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            return await dashboardPersistence.DownloadFileFromUrlAsync(thumbnailUrl, cancellationToken);
        }

        public async Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            return await dashboardPersistence.UploadSceneThumbnailAsync(teamId, projectId, sceneId, buffer);
        }

        public bool IsSampleScenesLoaded()
        {
            // True when at least one sample scene is held.
            return _dashboardData?.sampleScenes.Any() == true;
        }

        public void UpdateSampleScenes(List<RmpScene> sampleScenes)
        {
            // Replaces the whole sample list, so passing an empty list leaves IsSampleScenesLoaded
            // returning false.
            _dashboardData.sampleScenes.Clear();
            _dashboardData.sampleScenes.AddRange(sampleScenes);
        }

        public async Task PermanentlyDeleteProject(RmpProject rmpProject)
        {
            // Calls persistence's DeleteProject directly; the cache is not changed and no event or
            // sync request is raised.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(rmpProject.team_id);
            await dashboardPersistence.DeleteProject(rmpProject.team_id, rmpProject);
        }

        private static void MarkDeletedRmpAssetBase(RmpAssetBase rmpAsset)
        {
            // Sets the deleted flag and moves last_modified to the current Unix time.
            rmpAsset.SetDeleted(true);
            rmpAsset.last_modified = SyncingHelper.GetUnixNow();
        }

        // Logger with caller info
        private Exception NewExceptionAndLogError(string message, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            // The message is wrapped in a plain Exception. The caller values captured by this
            // overload are passed on explicitly, so the log names the original call site, not this
            // method.
            return NewExceptionAndLogError(new Exception(message), callerMemberName, callerFilePath, callerLineNumber);
        }

        // Logger with caller info
        private Exception NewExceptionAndLogError(Exception exception, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            // Logs the exception with the caller's member, file and line, then returns it so the
            // caller can throw it in one expression.
            _logger.Error(exception, $"{callerMemberName} failed at: {callerFilePath}:{callerLineNumber}");
            return exception;
        }

        #endregion
    }
}
