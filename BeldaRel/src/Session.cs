/*
 * Holds one signed-in user's session and three API clients (team, rmp and motion library), and
 * turns most calls into input objects passed to those clients. The clients stay null until
 * SetUserSession runs, which disposes and rebuilds all three with the session's access token, so
 * that call must come before any API method here. SubscribeAll and SetCurrentTeamId hand the
 * current clients to the Notifier and open its event streams, and UnsubscribeAll and Dispose close
 * them. Uploads get a URL from teamApi, push bytes through FileTransfer and then create or return
 * the asset record. Downloads resolve a URL, fetch the bytes and can deserialize them with the
 * shared static assetSerializer. Texture files go through the LocalTextureLibrary, which stores
 * them and supplies their md5 values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Connection;
using Entities.Connection.SubscriptionTransport;
using Entities.Helper;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using Newtonsoft.Json;
using BeldaRel.models;
using BeldaRel.ObjectPersistence;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;
using Serilog;
using Texture = EntityTypes.Texture.Texture;

namespace BeldaRel
{
    /// <summary>
    /// Disposing unsubscribes the notifier, stops and disposes the three clients, then disposes the
    /// asset downloader; the client fields keep pointing at the disposed objects until
    /// SetUserSession replaces them.
    /// </summary>
    public class Session : IDisposable
    {
        /// <summary>
        /// Created once in the constructor with ReceiveOwnEvents set and never replaced; later
        /// clients reach it through SetTeamApi, SetRmpApi and SetMolibApi in SubscribeAll.
        /// </summary>
        public  Notifier                  notifier      { get; private set; }
        /// <summary>
        /// Fixed at construction and passed to every client that SetUserSession builds, so all
        /// three clients always target the same environment.
        /// </summary>
        public  AuthEnvironment           Environment   { get; private set; }
        /// <summary>
        /// Null until a session is set, and null again after SetUserSession(null).
        /// </summary>
        public  UserId                    userId        => _userSession?.userId;
        /// <summary>
        /// Null before the first SetUserSession, then replaced on every call with the old instance
        /// disposed. Most wrappers below dereference it without a check, so calling them before a
        /// session is set throws NullReferenceException.
        /// </summary>
        public  TeamApi                   teamApi       { get; private set; }
        public  RmpApi                    rmpApi        { get; private set; }
        public  MotionLibraryApi          moLibApi      { get; private set; }
        public ISubscriptionTransport    transport     { get; private set; }
        /// <summary>
        /// Get-only and created once; it is not rebuilt with the clients, and SetUserSession pushes
        /// each new session into it instead.
        /// </summary>
        public  AssetDownloader           assetDownloader { get;}
        /// <summary>
        /// Read from the current session on every access; each new client receives it as its
        /// Cognito header.
        /// </summary>
        internal string                   accessToken                     => _userSession?.accessToken;

        private readonly TempPersistence _tempPersistence;
        /// <summary>
        /// Read only when a TeamApi is built, so a value set through SetDefaultEventProperties
        /// applies from the next SetUserSession onward.
        /// </summary>
        private          string          _defaultEventProperties;
        private readonly ILogger         _logger;
        
        /// <summary>
        /// Target directory for texture downloads, and the source of the path and md5 checks that
        /// let a download be skipped.
        /// </summary>
        private readonly LocalTextureLibrary _localTextureLibrary;
        private          UserSession         _userSession;

        /// <summary>
        /// Static, so one serializer instance is shared by every Session; DownloadAsset&lt;T&gt;
        /// uses it to turn downloaded bytes into objects.
        /// </summary>
        internal static IDataSerializer assetSerializer { get; private set; } = new HeaderLZ4MessagePackDataSerializer();
        
        /// <summary>
        /// Raised at the end of every SetUserSession, including one with a null session.
        /// </summary>
        public event EventHandler onUserSessionSet;

        /// <summary>
        /// No session exists yet, so nothing here touches the network; the API clients are created
        /// later by SetUserSession.
        /// </summary>
        public Session(
                       ILogger                     logger,
                       LocalTextureLibrary         localTextureLibrary,
                       TempPersistence             persistence,
                       AuthEnvironment             environment = AuthEnvironment.Production
                      )
        {
            // ForContext<Session> tags every log entry from this class, and the same tagged logger
            // is given to each client and the downloader.
            _logger             = logger.ForContext<Session>();
            _localTextureLibrary= localTextureLibrary;
            Environment = environment;
            _tempPersistence    = persistence;
            // teamApi is still null at this point, so the notifier starts without a team client;
            // SubscribeAll supplies the current one through SetTeamApi.
            notifier            = new Notifier(logger, teamApi) { ReceiveOwnEvents = true };
            // _userSession is null here; the downloader only gets a real session when
            // SetUserSession forwards it.
            assetDownloader     = new AssetDownloader(_logger, _userSession);
        }

        /// <summary>
        /// Stays null after a sign-out, so in the sequence user A, then null, then user B, the call
        /// for B finds _lastUserId null, userChanged stays false and the rmp user-level cache is
        /// not invalidated.
        /// </summary>
        private UserId _lastUserId = null;
        /// <summary>
        /// A null session is accepted: the clients are still rebuilt, with a null access token, and
        /// the event is still raised.
        /// </summary>
        public  void   SetUserSession(UserSession userSession)
        {
            // A user change is flagged only when both the previous and the new id are non-null and
            // differ; a first sign-in or a sign-out (null session) never counts as a change.
            bool userChanged = _lastUserId != null && userSession?.userId != null && _lastUserId != userSession.userId;
            // Recorded before the clients are rebuilt, so the next call compares against this
            // session even if a later step throws.
            _lastUserId = userSession?.userId;
            _userSession = userSession;
            assetDownloader.SetUserSession(userSession);
            // Each API client is disposed and recreated, never reused, so the new access token is
            // the only one any client carries after this call.
            teamApi?.Dispose();
            // The TeamApi takes the event properties as they are at this moment; changing them
            // later needs another SetUserSession call.
            teamApi                  = new TeamApi(_logger, Environment, _defaultEventProperties);
            teamApi.SetCognitoHeader(accessToken);
            rmpApi?.Dispose();
            rmpApi                   = new RmpApi(_logger, Environment);
            rmpApi.SetCognitoHeader(accessToken);
            // Cached user-level data belongs to the previous user, so it is dropped only when the
            // signed-in identity actually changed.
            if (userChanged)
                rmpApi.InvalidateUserLevelCache();
            
            moLibApi?.Dispose();
            moLibApi                 = new MotionLibraryApi(_logger, Environment);
            moLibApi.SetCognitoHeader(accessToken);
            // Raised last, after all three clients hold the new token, so handlers can call the
            // APIs straight away.
            onUserSessionSet?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribing comes first so the clients are stopped before the downloader goes away.
        /// </summary>
        public void Dispose()
        {
            UnsubscribeAll();
            assetDownloader.Dispose();
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed Task once
        /// every subscription call has been started.
        /// </summary>
        public async Task SubscribeAll(TeamId teamId)
        {
            // The notifier is given each API client just before subscribing through it, so it
            // always uses the clients created by the latest SetUserSession.
            notifier.SetTeamApi(teamApi);
            // Team events need a team; with a null team id only device limiting and library
            // subscriptions are made. Each subscribe task ends only when its streams end, so
            // none is awaited.
            if (teamId != null) 
                notifier.SubscribeToTeamEvents(teamId);
            notifier.SetRmpApi(rmpApi);
            // The device-limiting stream is keyed by the current userId, which is null without a
            // session, and by the MAC address that NetworkHelper picks.
            notifier.SubscribeToDeviceLimitingEvents(userId, NetworkHelper.GetMostReliableMAC());
            notifier.SetMolibApi(moLibApi);
            notifier.SubscribeToTeamLibraryEvents(teamId);
        }

        /// <summary>
        /// Also called by Dispose. It leaves the client fields set to disposed instances, so a
        /// later API call needs a new SetUserSession first.
        /// </summary>
        public void UnsubscribeAll()
        {
            // Notifier subscriptions are dropped before the clients are stopped and disposed, so
            // no handler runs against a disposed client.
            notifier.UnsubscribeToTeamEvents();
            notifier.UnsubscribeToDeviceLimitingEvents();
            notifier.UnsubscribeToMolibApiEvents();
            teamApi?.StopAllSubscriptions();
            teamApi?.Dispose();
            rmpApi?.StopAllSubscriptions();
            rmpApi?.Dispose();
            moLibApi?.StopAllSubscriptions();
            moLibApi?.Dispose();
        }

        /// <summary>
        /// Passes straight to teamApi, so it throws NullReferenceException when no session has been
        /// set.
        /// </summary>
        public Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId) => teamApi.GetTeamAssetsCount(teamId);

        /// <summary>
        /// Never throws: an empty URL or any download or decode failure is logged and null is
        /// returned.
        /// </summary>
        public async Task<byte[]> GenerateAvatarFromURL(string imageUrl)
        {
            byte[] avatarByteArray = null;
            try
            {
                // A null or whitespace URL is turned into an exception only so the catch below
                // logs it; the caller still gets null.
                if(string.IsNullOrWhiteSpace(imageUrl))
                    throw new InvalidDataException("Image URL is empty");
                
                avatarByteArray = await assetDownloader.DownloadFileFromUrlAsync(imageUrl, false);
                // Images from the cdn-avatar host arrive as base64 text and are decoded to raw
                // image bytes; other URLs return the bytes as downloaded.
                if (imageUrl.Contains("https://cdn-avatar"))
                    avatarByteArray = WebUtilities.DecodeBase64ByteArrayToByteArray(avatarByteArray);
            }
            catch (Exception e)
            {
                // The URL is logged as a structured property so failed avatar hosts can be found
                // in the logs.
                _logger.Error(e, "Couldn't read avatar from {imageUrl}", imageUrl);
            }
            
            return avatarByteArray;
        }
        
        /// <summary>
        /// When the user has no avatar, a null URL reaches GenerateAvatarFromURL, which logs the
        /// empty URL and returns null.
        /// </summary>
        public async Task<byte[]> GetCurrentUserAvatarByteArray()
        {
            RmpUserAvatar userAvatar = await teamApi.GetUserAvatar();
            
            return await GenerateAvatarFromURL(userAvatar?.image_url);
        }

        public async Task<List<RmpUserDevices>> ListUserDevices(TeamId teamId)
        {
            return await rmpApi.ListUserDevices(teamId, true);
        }

        /// <summary>
        /// With throwOnError left false, the caller does not get an exception from a failed
        /// request.
        /// </summary>
        public Task<List<RmpProject>> ListProjects(TeamId teamId, bool throwOnError = false) => teamApi.ListProjects(teamId, throwOnError);

        public Task<List<RmpProjectWithScenesDTO>> ListProjectsWithScenes(TeamId teamId) =>
            teamApi.ListProjectsWithScenes(teamId);

        public Task<List<RmpScene>> ListProjectScenes(TeamId teamId, ProjectId projectId) => teamApi.ListScenes(teamId, projectId);

        /// <summary>
        /// With activeOnly false every asset is kept; with true, a list of three assets where one
        /// is_deleted comes back with two. A null list from teamApi stays null, because the
        /// null-conditional skips Where and ToList.
        /// </summary>
        public async Task<List<RmpAsset>> ListSceneAssets(ProjectId projectId, SceneId sceneId, bool throwOnError = false, bool activeOnly = false) => (await teamApi.ListAssets(projectId, sceneId, throwOnError))?.Where(a => !activeOnly || !a.is_deleted).ToList();

        public Task<List<RmpScene>> ListSampleScenes() => teamApi.ListSampleScenes();

        /// <summary>
        /// Uses the same filter as ListSceneAssets, applied to group is_deleted flags, and also
        /// keeps a null result null.
        /// </summary>
        public async Task<List<RmpAssetGroup>> ListAssetGroups(ProjectId project_id, SceneId scene_id, bool throwOnError = false, bool activeOnly = false)
            => (await teamApi.ListAssetGroups(project_id, scene_id, throwOnError))?.Where(g => !activeOnly || !g.is_deleted).ToList();
        
        /// <summary>
        /// Fetches the available promo Tiles
        /// </summary>
        public Task<List<RmpPromoTile>> ListPromoTiles(RmpPromoTileInput input)
        {
            return teamApi.ListPromoTiles(input);
        }

        public string GetAssetThumbnailUrlForAsset(TeamId teamId, AssetId assetId) =>
            teamApi.GetThumbnailURLForAsset(teamId, assetId);
        
        public string GetAssetPreviewUrlForAsset(TeamId teamId, AssetId assetId) =>
            teamApi.GetPreviewURLForAsset(teamId, assetId);

        /// <summary>
        /// Awaits the teamApi call and returns the URL string, passing throwOnError through
        /// unchanged.
        /// </summary>
        public async Task<string> GetAssetUrl(RmpAssetUrlInput input, bool throwOnError = false)
        {
            return await teamApi.GetAssetUrl(input, throwOnError);
        }

        /// <summary>
        /// Only stores the value; no client is rebuilt here.
        /// </summary>
        public void SetDefaultEventProperties(string defaultEventProperties)
        {
            _defaultEventProperties = defaultEventProperties;
        }

        public async Task<RmpTrialSubscription> StartS2FCTrialSubscription(TeamId teamId)
        {
            var result = await rmpApi.StartS2TrialSubscriptions(teamId);
            return result;
        }

        public async Task<List<string>> GetUsedTrials()
        {
            var result = await rmpApi.GetUsedTrials();
            return result;
        }

        public async Task<List<string>> GetUsedTeamTrials(TeamId teamId)
        {
            var result = await rmpApi.GetUsedTeamTrials(teamId);
            return result;
        }

        /// <summary>
        /// Unlike RevokeDeviceAccess, it has no rmpApi null check, so it throws before a session is
        /// set.
        /// </summary>
        public async Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId, string deviceId, string deviceName)
        {
            RmpUserDevices userDevices = await rmpApi.InvokeDeviceAccess(teamId, deviceId, deviceName, true);
            return userDevices;
        }

        public async Task<RmpUserDevices> RevokeDeviceAccess(TeamId teamId, string deviceId)
        {
            // Returns null before any session is set, instead of throwing.
            if (rmpApi == null)
                return null;
            RmpUserDevices userDevices = await rmpApi.RevokeDeviceAccess(teamId, deviceId, true);
            return userDevices;
        }
        
        public async Task<RmpRevokeDeviceRequest> RevokeDeviceAccessRequest(TeamId teamId, string deviceId)
        {
            RmpRevokeDeviceRequest userDevices = await rmpApi.RevokeDeviceRequest(teamId, deviceId, true);
            return userDevices;
        }

        /// <summary>
        /// Sends only the team and name, and passes false as throwOnError, so the caller does not
        /// get an exception from a failed create.
        /// </summary>
        public Task<RmpProject> CreateProject(TeamId teamId, string projectName)
        {
            RmpCreateProject rmpCreateProject = new RmpCreateProject { team_id = teamId, name = projectName };

            return teamApi.CreateProject(rmpCreateProject, false);
        }

        /// <summary>
        /// Copies the project's id, name and timestamps, so the record is created under an id and
        /// dates the caller already holds.
        /// </summary>
        public Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool throwOnError = false)
        {
            RmpCreateProject rmpCreateProject = new RmpCreateProject
                                                {
                                                    team_id       = teamId,
                                                    project_id    = project.project_id,
                                                    name          = project.name,
                                                    last_modified = project.last_modified,
                                                    created_at    = project.created_at,
                                                    created_by    = project.created_by
                                                };

            return teamApi.CreateProject(rmpCreateProject, throwOnError);
        }
        
        /// <summary>
        /// Returns true only when teamApi returns a non-null project; is_deleted is forwarded, so
        /// this call can also mark a project deleted.
        /// </summary>
        public async Task<bool> UpdateProject(TeamId teamId, RmpProject project, bool throwOnError = false)
        {
            RmpProjectInput updateProjectInput = new RmpProjectInput
                                                {
                                                    team_id       = teamId,
                                                    project_id    = project.project_id,
                                                    name          = project.name,
                                                    last_modified = project.last_modified,
                                                    is_deleted    = project.is_deleted
                                                };

            return ( await teamApi.UpdateProject(updateProjectInput, throwOnError)) != null;
        }

        /// <summary>
        /// Always passes true as throwOnError, unlike DeleteProject, which defaults to false.
        /// </summary>
        public Task DeleteProjectForUnitTests(TeamId teamId, ProjectId projectId)
        {
            RmpProjectInput rmpProjectInput = new RmpProjectInput { team_id = teamId, project_id = projectId };

            return teamApi.DeleteProject(rmpProjectInput, true);
        }
        
        public Task<RmpProject> DeleteProject(TeamId teamId, ProjectId projectId, bool throwOnError = false)
        {
            RmpProjectInput rmpProjectInput = new RmpProjectInput { team_id = teamId, project_id = projectId };

            return teamApi.DeleteProject(rmpProjectInput, throwOnError);
        }

        /// <summary>
        /// Only team, project and name are set; scene id and timestamps are left to their defaults.
        /// </summary>
        public Task<RmpScene> CreateScene(string sceneName, TeamId teamId, ProjectId projectId)
        {
            RmpCreateScene createSceneInput = new RmpCreateScene
                                              {
                                                  team_id    = teamId,
                                                  project_id = projectId,
                                                  name       = sceneName
                                              };

            return teamApi.CreateScene(createSceneInput, false);
        }
        
        /// <summary>
        /// Carries the source team, project and scene ids along with the scene's own ids and
        /// timestamps.
        /// </summary>
        public Task<RmpScene> CreateScene(TeamId teamId, RmpScene scene, bool throwOnError = false)
        {
            RmpCreateScene createSceneInput = new RmpCreateScene
                                              {
                                                  team_id = teamId, project_id = scene.project_id, scene_id = scene.scene_id,
                                                  source_team_id = scene.source_team_id, source_project_id = scene.source_project_id,
                                                  source_scene_id = scene.source_scene_id, name = scene.name,
                                                  last_modified = scene.last_modified, created_at = scene.created_at, created_by = scene.created_by
                                              };

            return teamApi.CreateScene(createSceneInput, throwOnError);
        }
        
        /// <summary>
        /// As with UpdateProject, success means a non-null scene came back.
        /// </summary>
        public async Task<bool> UpdateScene(RmpScene scene, bool throwOnError = false)
        {
            RmpSceneInput updateSceneInput = new RmpSceneInput
                                             {
                                                 project_id    = scene.project_id,
                                                 scene_id      = scene.scene_id,
                                                 name          = scene.name,
                                                 last_modified = scene.last_modified,
                                                 is_deleted    = scene.is_deleted
                                             };

            return ( await teamApi.UpdateScene(updateSceneInput, throwOnError)) != null;
        }

        /// <summary>
        /// The copy keeps the source scene's name, and created_by comes from teamMember, which must
        /// not be null. Null targetTeamId or targetProject send null target ids.
        /// </summary>
        public Task<RmpScene> CopyScene(TeamId teamId, RmpScene scene, RmpUser teamMember, TeamId targetTeamId = null, RmpProject targetProject = null, bool throwOnError = false)
        {
            RmpCopySceneInput rmpCopySceneInput = new RmpCopySceneInput
                                                  {
                                                      team_id                 = teamId,
                                                      project_id              = scene.project_id,
                                                      scene_id                = scene.scene_id,
                                                      target_team_id          = targetTeamId,
                                                      target_project_id       = targetProject?.project_id,
                                                      target_scene_name       = scene.name,
                                                      target_scene_created_by = teamMember.user_id
                                                  };

            return teamApi.CopyScene(rmpCopySceneInput, throwOnError);
        }

        /// <summary>
        /// The scene name is sent along with the ids; no team id is set on the input.
        /// </summary>
        public Task<RmpScene> DeleteScene(ProjectId projectId, SceneId sceneId, string sceneName, bool throwOnError = false)
        {
            RmpSceneInput rmpDeleteSceneInput = new RmpSceneInput { project_id = projectId, scene_id = sceneId, name = sceneName };

            return teamApi.DeleteScene(rmpDeleteSceneInput, throwOnError);
        }
        
        /// <summary>
        /// Uses the same activeOnly rule as ListSceneAssets, this time on texture is_deleted flags,
        /// and keeps a null list null.
        /// </summary>
        public async Task<List<RmpTexture>> ListSceneTextureAssets(TeamId teamId, SceneId sceneId, bool throwOnError = false, bool activeOnly = false)
        {
            return (await teamApi.ListSceneTextures(teamId, sceneId, throwOnError ))?.Where(t => !activeOnly || !t.is_deleted).ToList();
        }
        
        /// <summary>
        /// Team-wide texture list, with no throwOnError or activeOnly options.
        /// </summary>
        public Task<List<RmpTexture>> ListTeamTextureAssets(TeamId teamId)
        {
            return teamApi.ListTeamTextures(teamId );
        }
        
        /// <summary>
        /// Lists every asset in the scene, deleted ones included, without throwing on error. It
        /// returns null when the list is null or when no asset_id matches.
        /// </summary>
        public async Task<RmpAsset> GetSceneRmpAssetWithId(ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            List<RmpAsset>     sceneAssets = await ListSceneAssets(projectId, sceneId);
            return sceneAssets?.Find(a => a.asset_id == assetId);
        }

        /// <summary>
        /// Subtype and clip subtype are fixed to PROCESSED and PASSIVE, no asset id is supplied,
        /// and errors do not throw.
        /// </summary>
        public Task<RmpAsset> CreateSceneRmpAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetType rmpAssetType, string rootEntityName)
        {
            RmpCreateAsset rmpCreateAsset = new RmpCreateAsset(rmpAssetType, RmpAssetSubType.PROCESSED, RmpClipSubType.PASSIVE)
                                            {
                                                team_id = teamId, project_id = projectId, scene_id = sceneId,
                                                name    = rootEntityName
                                            };

            return teamApi.CreateAsset(rmpCreateAsset, false);
        }

        /// <summary>
        /// The group refers to assets only by id, so those assets must already exist.
        /// </summary>
        public Task<RmpAssetGroup> CreateSceneRmpAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, string clipGroupName, AssetId[] assetIds, long lastModified)
        {
            RmpAssetGroupInput rmpCreateAssetGroup = new RmpAssetGroupInput
                                                     {
                                                         team_id = teamId, project_id = projectId,
                                                         scene_id = sceneId, group_id = groupId, name = clipGroupName, asset_ids = assetIds, last_modified = lastModified
                                                     };

            return teamApi.CreateAssetGroup(rmpCreateAssetGroup);
        }
        
        /// <summary>
        /// Sends full create-asset inputs instead of ids, and unlike the ids version sets no
        /// last_modified.
        /// </summary>
        internal Task<RmpAssetGroup> CreateSceneRmpAssetGroupV2(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, string clipGroupName, RmpCreateAsset[] assets)
        {
            RmpAssetGroupInputV2 rmpCreateAssetGroup = new RmpAssetGroupInputV2
                                                     {
                                                         team_id = teamId, project_id = projectId, 
                                                         scene_id = sceneId, group_id = groupId, 
                                                         name = clipGroupName, assets = assets
                                                     };

            return teamApi.CreateAssetGroupV2(rmpCreateAssetGroup);
        }

        /// <summary>
        /// folder_path is the category's enum member name, a slash, then folderPath. An empty
        /// folderPath leaves a trailing slash, and a value with no enum name gives an empty prefix,
        /// so the path starts with the slash.
        /// </summary>
        public Task<RmpAsset> CreateFolderAsset(TeamId teamId, string folderName, string folderPath, FolderCategory folderCategory, RmpAsset folderRmpAsset, bool throwOnError = false)
        {
            RmpCreateAsset rmpCreateAsset = new RmpCreateAsset(RmpAssetType.Folder, RmpAssetSubType.PROCESSED, RmpClipSubType.PASSIVE)
                                            {
                                                team_id       = teamId, project_id = folderRmpAsset.project_id,
                                                scene_id      = folderRmpAsset.scene_id, asset_id = folderRmpAsset.asset_id,
                                                name          = folderName, folder_id = folderRmpAsset.folder_id,
                                                folder_path   = $"{Enum.GetName(typeof(FolderCategory), folderCategory)}/{folderPath}",
                                                last_modified = folderRmpAsset.last_modified, created_at    = folderRmpAsset.created_at
                                            };

            return teamApi.CreateAsset(rmpCreateAsset, throwOnError);
        }

        /// <summary>
        /// Serializes the object with the given serializer, then hands the bytes to the byte-array
        /// overload with no progress callback.
        /// </summary>
        public Task<RmpAsset> CreateSceneAssetIdAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAssetType rmpAssetType, RmpAssetSubType subType, RmpClipSubType clipSubType, string assetName, T asset, IDataSerializer serializer, AssetId assetId) where T : class
        {
            byte[] ret;

            try
            {
                ret = serializer.Serialize(asset);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to serialize {@Asset}", asset);
                // A serialization failure is logged and yields a null Task, not a faulted one;
                // callers that await the result get a NullReferenceException.
                return null;
            }

            return CreateSceneAssetIdAsset(teamId, projectId, sceneId, folderId, rmpAssetType, subType, clipSubType, assetName, ret, assetId);
        }

        /// <summary>
        /// Delegates to the V2 flow, which picks single or multipart upload from the byte count.
        /// </summary>
        public Task<RmpAsset> CreateSceneAssetIdAsset(RmpAsset rmpAsset, FolderId folderId, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            return CreateSceneAssetIdAssetV2(rmpAsset, folderId, assetBytes, progressCallback);
        }

        /// <summary>
        /// Uploads the main asset and its dependencies in parallel through temp URLs and returns
        /// the create inputs; the assets themselves are not created here. deps[i] must hold the
        /// bytes for rmpAssetsDependencies[i].
        /// </summary>
        public async Task<List<RmpCreateAsset>> UploadAndCreateRmpCreateAssets(List<RmpAsset> rmpAssetsDependencies, RmpAsset rmpAsset, FolderId folderId, List<byte[]> deps, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            // One task per dependency for its upload URL, one task per dependency upload, and the
            // create inputs that are returned.
            List<Task<RmpTempAssetUrl>> urlList = new List<Task<RmpTempAssetUrl>>();
            List<Task> uploadTasks = new List<Task>();
            List<RmpCreateAsset> rmpCreateAssets = new List<RmpCreateAsset>();

            // All dependency URL requests are started without awaiting, so they run concurrently.
            for (int i = 0; i < rmpAssetsDependencies.Count; i++)
            {
                urlList.Add(GetAssetUploadUrlV2(rmpAssetsDependencies[i]));
            }

            // The main asset's URL is awaited first; a failure here throws before any upload
            // starts.
            RmpTempAssetUrl assetUploadUrl = await GetAssetUploadUrlV2(rmpAsset);

            for (int i = 0; i < rmpAssetsDependencies.Count; i++)
            {
                // Awaited in order so each upload starts as soon as its URL is ready; a failed URL
                // request throws here before later uploads begin.
                await urlList[i];
                // Result does not block because the task was awaited on the previous line; deps[i]
                // is uploaded to the URL that was requested for rmpAssetsDependencies[i].
                uploadTasks.Add(FileTransfer.UploadAsync(urlList[i].Result.temp_asset_url, deps[i], default, null));
            }

            // Started after every dependency upload, then runs alongside them.
            Task uploadAsset = FileTransfer.UploadAsync(assetUploadUrl.temp_asset_url, assetBytes, default, null);


            for (int i = 0; i < uploadTasks.Count; i++)
            {
                await uploadTasks[i];
                // Each call reports the same fraction, e.g. 0.25 with three deps, not a running
                // total; the main asset's completion is never reported.
                progressCallback?.Report(1f / (deps.Count + 1));
            }
            
            await uploadAsset;

            // Create inputs are built only after every upload has finished, and each temp_id links
            // the input to the file uploaded under it.
            for (int i = 0; i < rmpAssetsDependencies.Count; i++)
            {
                RmpCreateAsset rmpCreateAsset = new RmpCreateAsset(rmpAssetsDependencies[i].AssetType, rmpAssetsDependencies[i].AssetSubType, rmpAssetsDependencies[i].ClipSubType)
                                                {
                                                    team_id = rmpAsset.team_id, project_id = rmpAsset.project_id, scene_id = rmpAsset.scene_id, asset_id = rmpAssetsDependencies[i].asset_id, name = string.IsNullOrWhiteSpace(rmpAsset.name) ? "N/A" : rmpAssetsDependencies[i].name,
                                                    folder_id     = FolderId.EmptyFolderId, created_at = rmpAssetsDependencies[i].created_at, last_modified = rmpAssetsDependencies[i].last_modified, file_last_modified = rmpAssetsDependencies[i].last_modified, temp_id = urlList[i].Result.temp_id
                                                };
                rmpCreateAssets.Add(rmpCreateAsset);
            }

            // The main asset is appended last, after all dependencies.
            rmpCreateAssets.Add(
                                new RmpCreateAsset(rmpAsset.AssetType, rmpAsset.AssetSubType, rmpAsset.ClipSubType)
                                {
                                    team_id = rmpAsset.team_id, project_id = rmpAsset.project_id, scene_id = rmpAsset.scene_id, asset_id = rmpAsset.asset_id, 
                                    name    = string.IsNullOrWhiteSpace(rmpAsset.name)      ? "N/A" : rmpAsset.name,                                
                                    folder_id = folderId, created_at = rmpAsset.created_at, last_modified = rmpAsset.last_modified, file_last_modified = rmpAsset.last_modified, temp_id = assetUploadUrl.temp_id
                                }
                               );

            return rmpCreateAssets;
        }

        /// <summary>
        /// Requests an upload URL, uploads through UploadState, and then creates the asset with the
        /// temp id and any multipart details.
        /// </summary>
        async Task<RmpAsset> CreateSceneAssetIdAssetV2(RmpAsset rmpAsset, FolderId folderId, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            RmpAssetUrlInput urlInput = new RmpAssetUrlInput()
            {
                team_id = rmpAsset.team_id, project_id = rmpAsset.project_id, scene_id = rmpAsset.scene_id, asset_id = rmpAsset.asset_id, upload = true
            };

            // Files of 20 MB or more (20 * 1024 * 1024 = 20,971,520 bytes) switch to a multipart
            // upload; smaller ones go as a single PUT to the temp URL.
            bool useMultipart = assetBytes?.Length >= 20L * 1024 * 1024; // If file >= 20 MB

            if (useMultipart)
            {
                // file_size_mb is the whole-megabyte count found by integer division: 25,165,824
                // bytes gives 24, and 21,000,000 bytes gives 20.
                urlInput.multipart = new RmpMultipartUrlInput
                {
                    file_size_mb = assetBytes.Length / (1024 * 1024)
                };
            }

            // Throws on error, so no upload starts without a URL.
            RmpTempAssetUrl assetUploadUrl = await teamApi.GetAssetUrlV2(urlInput, true);

            // UploadState carries the URL response into FileTransfer and collects the ETags of
            // completed parts for the create call.
            UploadState uploadState = new UploadState(assetUploadUrl);
            await FileTransfer.UploadAsync(uploadState, assetBytes, progressCallback);

            RmpCreateAsset rmpCreateAsset = new RmpCreateAsset(rmpAsset.AssetType, rmpAsset.AssetSubType, rmpAsset.ClipSubType)
            {
                team_id = rmpAsset.team_id, project_id = rmpAsset.project_id, scene_id = rmpAsset.scene_id, asset_id = rmpAsset.asset_id,
                name = string.IsNullOrWhiteSpace(rmpAsset.name) ? "N/A" : rmpAsset.name,
                folder_id = folderId, created_at = rmpAsset.created_at, last_modified = rmpAsset.last_modified,
                file_last_modified = rmpAsset.last_modified, temp_id = assetUploadUrl.temp_id
            };

            // The create call must carry the multipart key, upload id and every completed part's
            // ETag, in order, so the server can assemble the parts uploaded through uploadState.
            if (useMultipart)
            {
                rmpCreateAsset.multipart_key = assetUploadUrl.multipart_key;
                rmpCreateAsset.multipart_upload_id = assetUploadUrl.multipart_upload_id;

                int partCount = uploadState.completedPartETags.Length;
                rmpCreateAsset.multipart_parts = new RmpMultipartPartInput[partCount];
                for (int i = 0; i < partCount; i++)
                {
                    // Each part is sent with its ETag and a second argument of 0; the array index
                    // keeps the part order as uploadState recorded it.
                    rmpCreateAsset.multipart_parts[i] = new RmpMultipartPartInput(uploadState.completedPartETags[i], 0);
                }
            }

            // Creates the asset only after the upload finished; an upload failure throws first, so
            // no record is created.
            return await teamApi.CreateAssetV2(rmpCreateAsset);
        }

        /// <summary>
        /// Always uploads in a single request to a plain URL, with no multipart switch, whatever
        /// the size.
        /// </summary>
        public async Task<RmpAsset> CreateSceneAssetIdAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAssetType rmpAssetType, RmpAssetSubType subType, RmpClipSubType clipSubType, string assetName, byte[] assetBytes, AssetId assetId, IProgress<float> progressCallback = null)
        {
            RmpCreateAsset rmpCreateAsset = new RmpCreateAsset(rmpAssetType, subType, clipSubType)
                                            {
                                                team_id    = teamId, project_id = projectId, scene_id     = sceneId, asset_id = assetId,
                                                folder_id = folderId, name  = assetName
                                            };

            // The asset record is created before upload and throws on error, so a failed upload
            // leaves a created asset without file content.
            RmpAsset rmpAsset = await teamApi.CreateAsset(rmpCreateAsset, true);

            // Get Upload Url
            string assetUploadUrl = await teamApi.GetAssetUrl(new RmpAssetUrlInput { team_id = rmpAsset.team_id, project_id = projectId, scene_id = rmpAsset.scene_id, asset_id = rmpAsset.asset_id, upload = true });

            // Upload Asset
            await FileTransfer.UploadAsync(assetUploadUrl, assetBytes, default, progressCallback);

            return rmpAsset;
        }

        /// <summary>
        /// Requests an upload URL for the one texture id, so only the first URL in the returned
        /// list is used. The request throws on error.
        /// </summary>
        public async Task<RmpTexture> CreateSceneTextureAssetV2(RmpTexture rmpTexture, string localPathToFile)
        {
            if (rmpTexture == null) throw new ArgumentNullException(nameof(rmpTexture));
            List<RmpTextureUrl> textureUploadUrls = await teamApi.GetTextureUploadUrls(new RmpTextureUrlInput {team_id = rmpTexture.team_id, asset_id = rmpTexture.asset_id, texture_ids = new[] {rmpTexture.texture_id}}, throwOnError: true);
            string etag;
            // The upload response is read only for its ETag and is disposed right after.
            using (HttpResponseMessage response = await FileTransfer.UploadAsyncAndRead(textureUploadUrls[0].url, localPathToFile, default, null))
            {
                string jsonValue = response.Headers.ETag?.Tag;
                if (jsonValue == null)
                    throw new InvalidOperationException("Etag is missing");
                // The ETag header value is a quoted JSON string, so it is deserialized to strip
                // the quotes before comparing.
                etag = JsonConvert.DeserializeObject<string>(jsonValue);
            }

            // The texture record is created only when the uploaded ETag equals the expected md5;
            // otherwise the upload counts as failed and this throws.
            if (etag != rmpTexture.md5)
            {
                _logger.Error("Something went wrong while uploading texture {localPath}. Expected md5: {md5} but was {etag}", localPathToFile, rmpTexture.md5, etag);
                throw new Exception($"Uploaded md5 is different from local '{localPathToFile}'. {rmpTexture.md5} != {etag}");
            }

            // The record is named after the local file name only; for a localPathToFile of
            // C:/tex/wood.png the name sent is wood.png.
            return await teamApi.CreateTextureV2(new RmpTextureInput { team_id = rmpTexture.team_id, project_id = rmpTexture.project_id, scene_id = rmpTexture.scene_id, asset_id = rmpTexture.asset_id, name = Path.GetFileName(localPathToFile), texture_id = rmpTexture.texture_id, md5 = rmpTexture.md5, last_modified = rmpTexture.last_modified, created_at = rmpTexture.created_at });
        }

        #region UPDATE, MOVE & DELETE

        /// <summary>
        /// Only scene, asset and name are sent; every other field of the input keeps its default.
        /// </summary>
        public async Task<bool> UpdateAssetName(SceneId sceneId, AssetId assetId, string name)
        {
            RmpAsset updatedAsset = await teamApi.UpdateAsset(new RmpAssetInput { scene_id = sceneId, asset_id = assetId, name = name });
            return updatedAsset != null;
        }
        
        /// <summary>
        /// True when teamApi returns a non-null asset; the input is passed through unchanged.
        /// </summary>
        public async Task<bool> UpdateAsset(RmpAssetInput rmpAssetInput, bool throwOnError = false)
        {
            RmpAsset updatedAsset = await teamApi.UpdateAsset(rmpAssetInput, throwOnError);
            return updatedAsset != null;
        }

        /// <summary>
        /// Only team and asset id are set, and errors use the client's default handling.
        /// </summary>
        public Task<RmpAsset> DeleteTeamAsset(TeamId teamId, AssetId assetId) => teamApi.DeleteAsset(new RmpAssetInput { team_id = teamId, asset_id = assetId });

        /// <summary>
        /// The deletion flag is the OR of deleteAsset and the asset's own flag: deleteAsset true
        /// marks the asset deleted, and an already deleted asset stays deleted even when
        /// deleteAsset is false.
        /// </summary>
        public Task<RmpAsset> UpdateAsset(SceneId sceneId, RmpAsset asset, bool throwOnError = false, bool deleteAsset = false)
        {
            return teamApi.UpdateAsset(new RmpAssetInput
                                       {
                                           team_id = asset.team_id, project_id = asset.project_id, scene_id                = asset.scene_id, asset_id = asset.asset_id,
                                           asset_type = asset.asset_type, clip_subtype = asset.clip_subtype, created_at = asset.created_at, folder_id = asset.folder_id, folder_path = asset.folder_path,
                                           name       = asset.name, take_metadata      = asset.take_metadata, last_modified = asset.last_modified, is_deleted = deleteAsset || asset.is_deleted
                                       }, throwOnError);
        }

        /// <summary>
        /// Sends only the scene and asset ids.
        /// </summary>
        public Task<RmpAsset> DeleteAsset(SceneId sceneId, AssetId assetId, bool throwOnError = false)
        {
            return teamApi.DeleteAsset(new RmpAssetInput {scene_id = sceneId, asset_id = assetId}, throwOnError);
        }
        
        /// <summary>
        /// asset_ids is copied into an array, so a null asset_ids on the group throws before the
        /// request is sent.
        /// </summary>
        public Task<RmpAssetGroup> UpdateAssetGroup(TeamId teamId, SceneId sceneId, string groupId, RmpAssetGroup rmpAssetGroup)
        {
            return teamApi.UpdateAssetGroup(new RmpAssetGroupInput
                                            {
                                                team_id = teamId, project_id = rmpAssetGroup.project_id, 
                                                scene_id  = sceneId, group_id = groupId, name = rmpAssetGroup.name, 
                                                asset_ids = rmpAssetGroup.asset_ids.ToArray(), 
                                                is_deleted = rmpAssetGroup.is_deleted, last_modified = rmpAssetGroup.last_modified
                                            });
        }

        /// <summary>
        /// Sends ids only, with no name, asset ids or timestamp.
        /// </summary>
        public Task<RmpAssetGroup> DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId)
        {
            return teamApi.DeleteAssetGroup(new RmpAssetGroupInput
                                            {
                                                team_id = teamId, project_id = projectId, 
                                                scene_id  = sceneId, group_id = groupId
                                            });
        }

        /// <summary>
        /// Awaits the delete and discards its result.
        /// </summary>
        public async Task DeleteTextureAsset(TeamId teamId, AssetId assetId, string textureId)
        {
            await teamApi.DeleteTexture(new RmpTextureInput {team_id = teamId, asset_id = assetId, texture_id = textureId});
        }

        /// <summary>
        /// Passing isDeleted true here marks the texture deleted through an update rather than
        /// through DeleteTexture.
        /// </summary>
        public async Task<RmpTexture> UpdateTexture(TeamId teamId, AssetId assetId, string textureId, bool isDeleted, long lastModified)
        {
            return await teamApi.UpdateTexture(new RmpTextureInput { team_id = teamId, asset_id = assetId, texture_id = textureId, is_deleted = isDeleted, last_modified = lastModified});
        }
        #endregion 
        
        /// <summary>
        /// On success the caller gets a new Texture with the stored path and its md5; on a skip or
        /// a failure it gets the same object it passed in.
        /// </summary>
        public async Task<Texture> DownloadTextureFileFromTexture(Texture texture)
        {
            // Skips the download when the library already has the file by path or by content hash,
            // or when there is no asset id to build a URL from; in those cases the same texture
            // object is returned.
            if( _localTextureLibrary.LibraryContainsTextureFile(texture.pathToFile) )
                return texture;
            
            if( _localTextureLibrary.LibraryContainsTextureMd5(texture.md5) )
                return texture;
            
            if(string.IsNullOrEmpty(texture.assetId))
                return texture;
            
            var downloadUrl = teamApi.GetTextureURLForAsset(texture.textureId, AssetId.FromString(texture.assetId));
            // Only the file name of the old path is kept, placed in the library directory; for a
            // pathToFile of D:/old/wood.png the target is LibraryDirectory/wood.png.
            var filePathToDownload = Path.Combine(_localTextureLibrary.LibraryDirectory, Path.GetFileName(texture.pathToFile));
            try
            {
                await FileTransfer.Download(downloadUrl, filePathToDownload, null, default, null);
                // The library may store the file under a different path, so the returned path is
                // used for the new Texture and its md5.
                filePathToDownload = _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload);
                return new Texture(filePathToDownload, texture.type, texture.assetId, texture.textureId, _localTextureLibrary.GetMd5(filePathToDownload));
            }
            catch( Exception e )
            {
                // Download or library errors are logged as warnings and not rethrown, so execution
                // falls through and the original texture is returned.
                _logger.Warning(e, "Failed to refresh texture: {Texture} from server", texture);
            }

            return texture;
        }

        /// <summary>
        /// Unlike DownloadTextureFileFromTexture, it does not check the library first, so it always
        /// downloads. It writes straight into the library directory, and errors are not caught.
        /// </summary>
        public async Task DownloadTextureFileFromId(AssetId assetId, string textureId, string name)
        {
            if(string.IsNullOrEmpty(textureId))
                throw new ArgumentNullException(textureId);
            
            if(assetId == null)
                throw new ArgumentNullException(nameof(assetId));
            
            // The URL is built by teamApi from the texture and asset ids; no request for it is
            // awaited.
            var downloadUrl = teamApi.GetTextureURLForAsset(textureId, assetId);
            var filePathToDownload = Path.Combine(_localTextureLibrary.LibraryDirectory, Path.GetFileName(name));

            await FileTransfer.Download(downloadUrl, filePathToDownload, null, default, null);
            _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload);
        }

        public string GetThumbnailURLForScene(SceneId sceneId)
        {
            return teamApi.GetThumbnailURLForScene(sceneId);
        }

        /// <summary>
        /// Awaits teamApi and passes its result back unchanged.
        /// </summary>
        public async Task<RmpCopySampleAssetsResult> CopySampleAssetsToNewScene(TeamId destinationTeamId, ProjectId destinationProjectId, SceneId targetSceneId)
        {
            return await teamApi.CopySampleAssetsToNewScene(new RmpCopySampleAssetsInput
                                                                                                            {
                                                                                                                team_id    = destinationTeamId,
                                                                                                                project_id = destinationProjectId,
                                                                                                                scene_id   = targetSceneId
                                                                                                            });
        }

        /// <summary>
        /// Returns null when no session is set, when the license request yields nothing (it does
        /// not throw on error), or when the license has no plan.
        /// </summary>
        internal async Task<RmpPlanType?> GetTeamStudioPlanType(TeamId teamId)
        {
            if (rmpApi == null)
                return null;

            RmpTeamLicense license;
            license = await rmpApi.GetTeamLicense(teamId, false);

            return license?.Plan;
        }

        /// <summary>
        /// upload is false, so the URL requested is for reading the stored file.
        /// </summary>
        public Task<byte[]> DownloadSceneAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
        {
            RmpAssetUrlInput referrerAssetUrlInput = new RmpAssetUrlInput { team_id = teamId, project_id = projectId, scene_id          = sceneId, asset_id = assetId, upload = false };
            return DownloadAsset(referrerAssetUrlInput, progress);
        }
        
        public Task<T> DownloadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId) where T : class
        {
            RmpAssetUrlInput assetInput = new RmpAssetUrlInput { team_id = teamId, project_id = projectId, scene_id = sceneId, asset_id = assetId, upload = false };
            return DownloadAsset<T>(assetInput);
        }

        /// <summary>
        /// Uses the asset's own id and scene id together with the caller's team and project.
        /// </summary>
        internal Task<T> DownloadAsset<T>(RmpAsset rmpAsset, TeamId teamId, ProjectId projectId) where T : class
        {
            RmpAssetUrlInput assetInput = CreateAssetUrlInput(rmpAsset, teamId, projectId);
            return DownloadAsset<T>(assetInput);
        }
        
        internal async Task<T> DownloadAsset<T>(RmpAssetUrlInput input) where T : class
        {
            var data = await DownloadAsset(input);
            // A null download is passed straight to the deserializer.
            return assetSerializer.Deserialize<T>(data);
        }

        /// <summary>
        /// GetAssetUrl is called with false, so a failed URL request shows up as an empty or null
        /// string.
        /// </summary>
        internal async Task<byte[]> DownloadAsset(RmpAssetUrlInput input, IProgress<float> progress = null)
        {
            var assetUrl = await GetAssetUrl(input, false);
            
            // A missing URL yields null, since GetAssetUrl is called without throwing on error.
            if (string.IsNullOrEmpty(assetUrl))
                return null;

            var data = await FileTransfer.DownloadToBuffer(assetUrl, null, default, progress);
            
            if(data == null)
            {
                // A null buffer is logged with the asset id but still returned as null.
                _logger.Error($"{nameof(DownloadAsset)}({nameof(RmpAssetUrlInput)} {nameof(input)}) - Something went wrong downloading file: {input.asset_id}");
            }

            return data;
        }
        
        /// <summary>
        /// Downloads to a file, reads it back and deletes it; File.Delete runs only when both
        /// earlier steps complete without throwing.
        /// </summary>
        private async Task<byte[]> DownloadAssetImpl(RmpAssetUrlInput input, string filepath, Func<RmpAssetUrlInput, Task<string>> getAssetUrlFunc)
        {
            var assetUrl = await getAssetUrlFunc(input);
            if (string.IsNullOrEmpty(assetUrl))
                return null;
            
            await FileTransfer.Download(assetUrl, filepath, null, default, null);
            var data = await IOHelper.ReadFileBytesAsync(filepath);
            // The file is only a staging area; it is deleted once its bytes are in memory.
            File.Delete(filepath);
            return data;
        }

        /// <summary>
        /// Team-level read input: no project or scene is set, and upload is false.
        /// </summary>
        private RmpAssetUrlInput CreateTeamAssetUrlInput(TeamId teamId, AssetId targetAssetId)
        {
            return new RmpAssetUrlInput{team_id = teamId, asset_id = targetAssetId, upload = false};
        }
        
        public RmpAssetUrlInput CreateAssetUrlInput(RmpAsset targetAsset, TeamId teamId, ProjectId projectId)
        {
            return CreateAssetUrlInput(targetAsset.asset_id, teamId, projectId, targetAsset.scene_id);
        }
        
        /// <summary>
        /// Builds the team-level input, then adds project and scene, so the result is always a read
        /// input.
        /// </summary>
        private RmpAssetUrlInput CreateAssetUrlInput(AssetId targetAssetId, TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            RmpAssetUrlInput input = CreateTeamAssetUrlInput(teamId, targetAssetId);
            input.project_id = projectId;
            input.scene_id = sceneId;
            return input;
        }

        /// <summary>
        /// Returns a signed URL where a change file can be uploaded before calling the URL overload
        /// of SyncSceneAssetChanges.
        /// </summary>
        public Task<string> GetSignedUploadUrlAssetChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId) =>
            teamApi.GetSignedUploadUrlAssetChanges(new RmpGetUploadUrlAssetChangesInput { team_id = teamId, project_id = projectId, scene_id = sceneId, asset_id = assetId });

        /// <summary>
        /// The server is given lastSyncedTimestamp so it can return changes relative to that point.
        /// </summary>
        public Task<RmpAssetChanges> LoadSceneAssetChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, long lastSyncedTimestamp) =>
            teamApi.LoadSceneAssetChanges(new RmpLoadAssetChangesInput { team_id = teamId, project_id = projectId, scene_id = sceneId, asset_id = assetId, last_synced_timestamp = lastSyncedTimestamp });

        /// <summary>
        /// URL form: changes_s3_url is set and change_list is explicitly null.
        /// </summary>
        public Task<RmpAssetChanges> SyncSceneAssetChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, string assetFileUrl, long lastSyncedTimestamp) =>
            teamApi.SyncSceneAssetChanges(new RmpSyncAssetChangesInput { team_id = teamId, project_id = projectId, scene_id = sceneId, asset_id = assetId, changes_s3_url = assetFileUrl, change_list = null, last_synced_timestamp = lastSyncedTimestamp });

        /// <summary>
        /// Inline form: change_list carries the changes and changes_s3_url is null, so each
        /// overload fills exactly one of the two.
        /// </summary>
        public Task<RmpAssetChanges> SyncSceneAssetChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<RmpAssetChangeInput> changes, long lastSyncedTimestamp) =>
            teamApi.SyncSceneAssetChanges(new RmpSyncAssetChangesInput { team_id = teamId, project_id = projectId, scene_id = sceneId, asset_id = assetId, changes_s3_url = null, change_list = changes, last_synced_timestamp = lastSyncedTimestamp });


        /// <summary>
        /// Throws on error and never requests multipart; within this class only
        /// UploadAndCreateRmpCreateAssets calls it.
        /// </summary>
        private async Task<RmpTempAssetUrl> GetAssetUploadUrlV2(RmpAsset rmpAsset)
        {
            return await teamApi.GetAssetUrlV2(new RmpAssetUrlInput
                                                                         {
                                                                             team_id    = rmpAsset.team_id, project_id = rmpAsset.project_id, scene_id = rmpAsset.scene_id,
                                                                             asset_id   = rmpAsset.asset_id, upload    = true
                                                                         }, true);
        }
        
        /// <summary>
        /// All three arguments are required; a null asset id or an empty texture id or name throws
        /// before any request is made.
        /// </summary>
        public async Task<string> DownloadTexture(AssetId assetId, string textureId, string name)
        {
            if(assetId == null)
                throw new ArgumentNullException(nameof(assetId));
            
            if(string.IsNullOrEmpty(textureId))
                throw new ArgumentNullException(textureId);
            
            if(string.IsNullOrEmpty(name))
                throw new ArgumentNullException(name);
            
            var downloadUrl = teamApi.GetTextureURLForAsset(textureId, assetId);
            // Downloads to the temp directory; the library then moves the file in and returns the
            // stored path.
            var filePathToDownload = Path.Combine(Path.GetTempPath(), Path.GetFileName(name));

            await FileTransfer.Download(downloadUrl, filePathToDownload, null, default, null);
            // moveOriginal is true, so the temp file is moved into the library, and the path
            // returned is where it now lives.
            return _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload, moveOriginal:true);
        }

        /// <summary>
        /// The device-limiting subscription is left untouched; only team and library streams are
        /// switched to the new team.
        /// </summary>
        public Task SetCurrentTeamId(TeamId teamId)
        {
            // Previous team and library subscriptions are dropped first so events from the old
            // team do not keep arriving.
            ClearTeam();
            // The team event and library subscriptions are started without awaiting, so this Task
            // completes before they are in place.
            notifier.SubscribeToTeamEvents(teamId);
            notifier.SubscribeToTeamLibraryEvents(teamId);
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Leaves the API clients and the device-limiting subscription running, so it can be
        /// followed by subscribing to another team.
        /// </summary>
        public void ClearTeam()
        {
            notifier.UnsubscribeToTeamEvents();
            notifier.UnsubscribeToMolibApiEvents();
        }

        /// <summary>
        /// Passes straight to rmpApi, so it throws before a session is set.
        /// </summary>
        public async Task<List<RmpTeam>> ListMyTeamsWithLicenses()
        {
            return await rmpApi.ListMyTeamsWithLicenses();
        }

        /// <summary>
        /// Each RmpUser is wrapped in a StudioUser in the same order; the avatar is filled later by
        /// ListTeamMembersAndAvatars.
        /// </summary>
        public async Task<List<StudioUser>> ListTeamMembers(TeamId teamId)
        {
            List<RmpUser> users = await rmpApi.GetTeamDetails(teamId);

            return users
                   .Select(x => new StudioUser(x))
                   .ToList();
        }

        public async Task<List<StudioUser>> ListTeamMembersAndAvatars(TeamId teamId)
        {
            List<StudioUser> studioUsers = await ListTeamMembers(teamId);
            
            // Members and avatars are fetched one after the other, not in parallel.
            List<RmpUserAvatar> userAvatars = await teamApi.GetTeamAvatars(teamId);

            // Avatars are fetched one at a time on a pool thread; a missing or failed avatar
            // leaves that user's avatar null and does not stop the loop.
            await Task.Run(async () =>
                           {
                               foreach (StudioUser user in studioUsers)
                               {
                                   // Users are matched to avatars by user id; with no match the
                                   // null URL leads to a logged failure and a null avatar.
                                   var userAvatar = userAvatars.Find(a => a.user_id == user.userId);
                                   var avatarByteArray = await GenerateAvatarFromURL(userAvatar?.image_url);
                                   user.UpdateAvatar(avatarByteArray);
                               }
                           }
                          );

            return studioUsers;
        }

        /// <summary>
        /// Returns the avatar records without downloading any image bytes.
        /// </summary>
        public Task<List<RmpUserAvatar>> ListTeamMembersAvatars(TeamId teamId) => teamApi.GetTeamAvatars(teamId);

        public Task<List<RmpAsset>> ListTeamAssets(TeamId teamId) => teamApi.ListTeamAssets(teamId);

        /// <summary>
        /// Two requests in sequence: the avatar record, then the image through
        /// GenerateAvatarFromURL, which returns null on any failure.
        /// </summary>
        public async Task<byte[]> GetTeamAvatar(TeamId teamId)
        {
            // Returns null when no user session has been set, as well as when the team has no
            // avatar.
            if (teamApi == null)
                return null;
            
            RmpTeamAvatar teamAvatar = await teamApi.GetTeamAvatar(teamId);

            if (teamAvatar == null)
                return null;
            
            return await GenerateAvatarFromURL(teamAvatar.image_url);
        }

        /// <summary>
        /// Sends only the team id; the call itself reports last seen for the team.
        /// </summary>
        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId) => teamApi.CreateTeamUsersLastSeen(new RmpTeamUsersLastSeenInput{ team_id = teamId });
    }
}
