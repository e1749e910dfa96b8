using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using GraphQL;

using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive;

using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using GarmeDor.models.responses;
using GarmeDor.models.inputs;
using GarmeDor.schemas;
using GarmeDor.models.assets;

using Serilog;
using Microsoft.Extensions.Options;
using Jalvorix.Configuration;

namespace GarmeDor
{
    /// <summary>
    /// Acts as a wrapper for all GraphQL queries and mutations for the Team API 
    /// </summary>
    public class TeamApi : AppSyncClient
    {
        /// <summary>
        /// Kept so that the CDN address builders use the same environment the client was built for.
        /// </summary>
        private readonly AuthEnvironment _env;
        /// <summary>
        /// Written into the event_properties of create and delete inputs whose own value is null,
        /// empty or whitespace. It may itself be null, and then those inputs go out with null.
        /// </summary>
        private readonly string _defaultEventProperties;

        /// <summary>
        /// Creates an instance of the <see cref="TeamApi"/> with the provided <see cref="Serilog.ILogger"/>.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="env">Which environment to use.</param>
        /// <param name="defaultEventProperties">Default event_properties value for mutation inputs.</param>
        public TeamApi(
            ILogger logger,
            AuthEnvironment env,
            string defaultEventProperties,
            ResiliencePolicy policy = null)
            : base(logger.ForContext<TeamApi>(),
                JalvorixUrls.GetTeamApiUrl(env),
                JalvorixUrls.GetTeamApiRealTimeId(env),
                policy)
        {
            // Only the CDN URL builders read this. The API and real-time endpoints are fixed in
            // the base constructor.
            _env = env;
            _defaultEventProperties = defaultEventProperties;
        }

        /// <summary>
        /// Uses the shared AppSync resilience policy, so every instance built this way shares one
        /// retry policy instead of each getting its own.
        /// </summary>
        public TeamApi(
            ILogger logger,
            AuthEnvironment env = AuthEnvironment.Production,
            string defaultEventProperties = null)
            : this(logger, env, defaultEventProperties, ResiliencePolicyProvider.GetSharedAppSyncPolicy())
        {
        }

        /// <summary>
        /// Retrieves a list of all <see cref="RmpProject"/> that a team has.
        /// </summary>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpProject>> ListProjects(TeamId teamId, bool throwOnError = false)
        {
            // The base decides whether failures throw or yield null. A null response returns null
            // here, but a response whose Data is null still throws.
            var response = await Query<ListProjectsResponse>(
                query: TeamSchema.Queries.ListProjects,
                variables: new
                {
                    team_id = teamId
                },
                throwOnError: throwOnError
            );
            // Only the response is null-checked, not Data.
            return response?.Data.ListProjects;
        }

        /// <summary>
        /// Retrieves a list of all <see cref="RmpProjectWithScenesDTO"/> that a team has.
        /// </summary>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpProjectWithScenesDTO>> ListProjectsWithScenes(TeamId teamId)
        {
            // No null-conditional here, so a null response throws NullReferenceException instead
            // of returning null.
            var response = await Query<ListProjectsWithScenesResponse>(
                query: TeamSchema.Queries.ListProjectsWithScenes,
                variables: new
                {
                    team_id = teamId
                }
            );
            // Throws if the response or its Data is null.
            return response.Data.ListProjects;
        }

        /// <summary>
        /// Loads all scenes from a query <see cref="RmpScene"/> for a given team/project.
        /// </summary>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <param name="projectId">The projectId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpScene>> ListScenes(TeamId teamId, ProjectId projectId)
        {
            // Uses the base default for throwOnError. A null response throws when it is read
            // below.
            var response = await Query<ListScenesResponse>(
                query: TeamSchema.Queries.ListScenes,
                variables: new
                {
                    project_id = projectId,
                    team_id = teamId
                }
            );
            return response.Data.ListScenes;
        }

        /// <summary>
        /// Retrieves a list of all <see cref="RmpAsset"/> in a scene of a project.
        /// </summary>
        /// <param name="projectId">The projectId to use in the API request.</param>
        /// <param name="sceneId">The sceneId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpAsset>> ListAssets(ProjectId projectId, SceneId sceneId, bool throwOnError = false)
        {
            // With throwOnError false, a failed request returns null instead of throwing.
            var response = await Query<ListAssetsResponse>(
                query: TeamSchema.Queries.ListAssets,
                variables: new
                {
                    project_id = projectId,
                    scene_id = sceneId
                },
                throwOnError: throwOnError
            );
            return response?.Data.ListAssets;
        }

        /// <summary>
        /// Retrieves a list of all <see cref="RmpAsset"/> that a team has.
        /// </summary>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpAsset>> ListTeamAssets(TeamId teamId)
        {
            // A null response makes the read below throw.
            var response = await Query<ListTeamAssetsResponse>(
                query: TeamSchema.Queries.ListTeamAssets,
                variables: new
                {
                    team_id = teamId
                }
            );
            return response.Data.ListTeamAssets;
        }

        /// <summary>
        /// Retrieves a list of all <see cref="RmpScene"/> from the Sample Library.
        /// </summary>
        /// <returns></returns>
        public async Task<List<RmpScene>> ListSampleScenes()
        {
            // No variables are sent. The result is cached for one day, so changes to the sample
            // library can take that long to show.
            var response = await Query<ListSampleScenesResponse>(
                query: TeamSchema.Queries.ListSampleScenes,
                cacheExpiration: TimeSpan.FromDays(1)
            );
            return response.Data.ListSampleScenes;
        }

        public async Task<List<RmpAssetGroup>> ListAssetGroups(ProjectId projectId, SceneId sceneId, bool throwOnError = false)
        {
            // With throwOnError false, a failure returns null.
            var response = await Query<ListAssetGroupsResponse>(
                query: TeamSchema.Queries.ListAssetGroups,
                variables: new
                {
                    project_id = projectId,
                    scene_id = sceneId
                },
                throwOnError: throwOnError
            );
            return response?.Data.ListAssetGroups;
        }

        /// <summary>
        /// Requests a file upload url for a given asset 
        /// </summary>
        /// <param name="input">A <see cref="RmpAssetUrlInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<string> GetAssetUrl(RmpAssetUrlInput input, bool throwOnError = false)
        {
            // Returns only the URL string. GetAssetUrlV2 returns the full RmpTempAssetUrl object.
            var response = await Query<GetAssetUrlResponse>(
                query: TeamSchema.Queries.GetAssetUrl,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.GetAssetUrl;
        }
        /// <summary>
        /// Requests a file upload url for a given asset 
        /// </summary>
        /// <param name="input">A <see cref="RmpAssetUrlInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpTempAssetUrl> GetAssetUrlV2(RmpAssetUrlInput input, bool throwOnError = true)
        {
            // Unlike GetAssetUrl, this throws on error by default.
            var response = await Query<GetAssetUrlV2Response>(
                query: TeamSchema.Queries.GetAssetUrlV2,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.GetAssetUrlV2;
        }

        public async Task<List<RmpPromoTile>> ListPromoTiles(RmpPromoTileInput input)
        {
            // Uses the base default for throwOnError.
            var response = await Query<ListPromoTilesResponse>(
                query: TeamSchema.Queries.ListPromoTiles,
                variables: new
                {
                    input = input
                }
            );
            return response?.Data.ListPromoTiles;
        }

        /// <summary>
        /// Gets a list of when team's users last opened RME
        /// </summary>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpTeamUsersLastSeen>> ListTeamUsersLastSeen(TeamId teamId)
        {
            // Errors are always swallowed here, so callers must handle a null result.
            var response = await Query<ListTeamUsersLastSeenResponse>(
                query: TeamSchema.Queries.listTeamUsersLastSeen,
                variables: new
                {
                    team_id = teamId
                },
                throwOnError: false
            );
            return response?.Data.ListTeamUsersLastSeen;
        }
        
        public async Task<RmpTeamAvatar> GetTeamAvatar(TeamId teamId)
        {
            // Errors are swallowed, so the result is null on failure.
            var response = await Query<GetTeamAvatarResponse>(
                query: TeamSchema.Queries.getTeamAvatar,
                variables: new
                {
                    team_id = teamId
                },
                throwOnError: false
            );
            return response?.Data.GetTeamAvatar;
        }
        
        public async Task<RmpTeamAssetCount> GetTeamAssetsCount(TeamId teamId)
        {
            // Cached for a day, so counts can be up to a day stale. There is no null guard on the
            // response.
            var response = await Query<RmpTeamAssetCountResponse>(
                query: TeamSchema.Queries.GetTeamAssetsCount,
                variables: new
                {
                    team_id = teamId
                },
                cacheExpiration: TimeSpan.FromDays(1)
            );
            return response.Data.GetTeamAssetsCount;
        }

        public async Task<List<RmpPreset>> ListPresets(TeamId teamId, bool throwOnError = false)
        {
            // All preset types are returned, cached for an hour. A preset created or deleted
            // meanwhile may not show until the cache expires.
            var response = await Query<ListTeamPresetsResponse>(
                query: TeamSchema.Queries.ListTeamPresets,
                variables: new { team_id = teamId },
                cacheExpiration: TimeSpan.FromHours(1),
                throwOnError: throwOnError
            );
            return response?.Data.ListTeamPresets;
        }

        /// <summary>
        /// Gets a list of all team's presets by type
        /// </summary>
        /// <param name="preset_type">The preset type {project or scene}</param>
        /// <param name="teamId">The teamId to use in the API request.</param>
        /// <returns></returns>
        public async Task<List<RmpPreset>> ListPresets(RmpPresetType preset_type, TeamId teamId)
        {
            // Not cached, unlike the overload without a type, and errors are always swallowed.
            var response = await Query<ListTeamPresetsResponse>(
                query: TeamSchema.Queries.ListTeamPresets,
                variables: new
                {
                    preset_type = preset_type.ToString(),
                    team_id = teamId
                },
                throwOnError: false
            );

            return response?.Data.ListTeamPresets;
        }

        public async Task<List<RmpTexture>> ListSceneTextures(TeamId teamId, SceneId sceneId, bool throwOnError = false)
        {
            // Returns the textures scoped to one scene of the team.
            var response = await Query<ListSceneTexturesResponse>(
                query: TeamSchema.Queries.ListSceneTextures,
                variables: new
                {
                    scene_id = sceneId,
                    team_id = teamId
                },
                throwOnError: throwOnError
            );
            return response?.Data.ListSceneTextures;
        }
        
        public async Task<List<RmpTexture>> ListTeamTextures(TeamId teamId)
        {
           // Errors are swallowed, so the result is null on failure.
           var response = await Query<ListTeamTexturesResponse>(
                query: TeamSchema.Queries.ListTeamTextures,
                variables: new {
                    team_id = teamId
                },
                throwOnError: false
            );
            return response?.Data.ListTeamTextures;
        }

        public async Task<List<RmpTextureUrl>> GetTextureUploadUrls(RmpTextureUrlInput input, bool throwOnError = false)
        {
            // May return several URLs for one input.
            var response =  await Query<GetTextureUploadUrlsResponse>(
                query: TeamSchema.Queries.GetTextureUploadUrls,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
           return response?.Data.GetTextureUploadUrls;
        }
        
         public async Task<RmpUserAvatar> GetUserAvatar()
        {
            // Takes no id. The user comes from the caller's authentication.
            var response =  await Query<GetUserAvatarResponse>(
                query: TeamSchema.Queries.GetUserAvatar,
                throwOnError: false
            );
           return response?.Data.GetUserAvatar;
        }
        
        public async Task<List<RmpUserAvatar>> GetTeamAvatars(TeamId teamId)
        {
            // Cached for seven days and throws on error. A changed avatar can stay stale for up to
            // a week.
            var response = await Query<GetTeamAvatarsResponse>(
                query: TeamSchema.Queries.getTeamAvatars,
                variables: new
                {
                    team_id = teamId
                },
                cache: true,
                throwOnError: true,
                cacheExpiration: TimeSpan.FromDays(7)
            );
            return response?.Data.GetTeamAvatars;
        }

        public async Task<string> GetSignedUploadUrlAssetChanges(RmpGetUploadUrlAssetChangesInput input)
        {
            // Uses the base default for throwOnError.
            var response = await Query<GetSignedUploadUrlAssetChangesResponse>(
                query: TeamSchema.Queries.GetSignedUploadUrlAssetChanges,
                variables: new
                {
                    input = input
                }
            );
            return response?.Data.GetSignedUploadUrlAssetChanges;
        }
        
        public async Task<RmpAssetChanges> LoadSceneAssetChanges(RmpLoadAssetChangesInput input)
        {
            // Uses the base default for throwOnError.
            var response = await Query<LoadSceneAssetChangesResponse>(
                query: TeamSchema.Queries.LoadSceneAssetChanges,
                variables: new
                {
                    input = input
                }
            );
            return response?.Data.LoadSceneAssetChanges;
        }

        /// <summary>
        /// Creates a project.
        /// </summary>
        /// <param name="input">A <see cref="RmpCreateProject"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpProject> CreateProject(RmpCreateProject input, bool throwOnError = false)
        {
            // The default is written into the caller's input object. Null, empty and
            // whitespace-only values all count as absent.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            var response = await Mutation<CreateProjectResponse>(
                query: TeamSchema.Mutations.CreateProject,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.CreateProject;
        }

        /// <summary>
        /// Updates a project.
        /// </summary>
        /// <param name="input">A <see cref="RmpProjectInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpProject> UpdateProject(RmpProjectInput input, bool throwOnError = false)
        {
            // event_properties is not defaulted for updates.
            var response = await Mutation<UpdateProjectResponse>(
                query: TeamSchema.Mutations.UpdateProject,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.UpdateProject;
        }

        /// <summary>
        /// Deletes a project.
        /// </summary>
        /// <param name="input">A <see cref="RmpProjectInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpProject> DeleteProject(RmpProjectInput input, bool throwOnError = false)
        {
            // Same defaulting as CreateProject. UpdateProject does not do this, so updates go out
            // with whatever the caller set.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            var response = await Mutation<DeleteProjectResponse>(
                query: TeamSchema.Mutations.DeleteProject,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.DeleteProject;
        }

        /// <summary>
        /// Copies a <see cref="RmpScene"/> from one <see cref="RmpProject"/> to another.
        /// </summary>
        /// <param name="input">A <see cref="RmpCopySceneInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpScene> CopyScene(RmpCopySceneInput input, bool throwOnError = false)
        {
            // When no target team is given, the copy stays in the source team. The source team_id
            // is then required, and a missing one throws before any request is sent.
            if(input.target_team_id == null) {
                if (input.team_id == null) throw new ArgumentNullException("team_id");
                // This writes into the caller's input object, so after the call target_team_id
                // stays filled in on it.
                input.target_team_id = input.team_id;
            }
            // Same rule for the project. With neither target_project_id nor project_id set, this
            // throws ArgumentNullException("project_id"). If only project_id is set, the copy
            // lands in the same project.
            if(input.target_project_id == null) {
                if (input.project_id == null) throw new ArgumentNullException("project_id");
                input.target_project_id = input.project_id;
            }
            // Sent only after both targets have been resolved.
            var response = await Mutation<CopySceneResponse>(
                query: TeamSchema.Mutations.CopyScene,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.CopyScene;
        }

        /// <summary>
        /// Creates a <see cref="RmpScene"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpCreateScene"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpScene> CreateScene(RmpCreateScene input, bool throwOnError = false)
        {
            // Same defaulting of event_properties, written into the caller's input.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            var response = await Mutation<CreateSceneResponse>(
                query: TeamSchema.Mutations.CreateScene,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.CreateScene;
        }

        /// <summary>
        /// Updates a <see cref="RmpScene"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpSceneInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpScene> UpdateScene(RmpSceneInput input, bool throwOnError = false)
        {
            var response = await Mutation<UpdateSceneResponse>(
                query: TeamSchema.Mutations.UpdateScene,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.UpdateScene;
        }

        /// <summary>
        /// Deletes a <see cref="RmpScene"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpSceneInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpScene> DeleteScene(RmpSceneInput input, bool throwOnError = false)
        {
            // Same defaulting of event_properties. UpdateScene leaves the value as it is.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            var response = await Mutation<DeleteSceneResponse>(
                query: TeamSchema.Mutations.DeleteScene,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.DeleteScene;
        }

        /// <summary>
        /// Creates a <see cref="RmpAsset"/>.
        /// If RmpAsset.upload_url is provided, you MUST upload asset data before attempting to load it
        /// </summary>
        /// <param name="input">A <see cref="RmpCreateAsset"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpAsset> CreateAsset(RmpCreateAsset input, bool throwOnError = false)
        {
            // Done before the branch, so both the project and the team-asset mutation receive the
            // default.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            // Whether project_id is present picks the mutation. With a project it is CreateAsset;
            // without one the asset is created at team level through CreateTeamAsset. The same
            // input object is sent either way.
            if (input.project_id != null)
            {
                var response = await Mutation<CreateAssetResponse>(
                    query: TeamSchema.Mutations.CreateAsset,
                    variables: new
                    {
                        input = input
                    },
                    throwOnError: throwOnError
                );
                return response?.Data.CreateAsset;
            }
            else
            {
                var teamRes = await Mutation<CreateTeamAssetResponse>(
                   query: TeamSchema.Mutations.CreateTeamAsset,
                   variables: new
                   {
                       input = input
                   },
                   throwOnError: throwOnError
                );
                return teamRes?.Data.CreateTeamAsset;
            }
        }
        
        public async Task<RmpAssetGroup> CreateAssetGroup(RmpAssetGroupInput input)
        {
            // Always throws on error.
            var response = await Mutation<CreateAssetGroupResponse>(
                query: TeamSchema.Mutations.CreateAssetGroup,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response?.Data.CreateAssetGroup;
        }

        /// <summary>
        /// Updates a <see cref="RmpAsset"/>.
        /// This does not alter the state of the actual asset file.
        /// </summary>
        /// <param name="input">A <see cref="RmpAssetInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpAsset> UpdateAsset(RmpAssetInput input, bool throwOnError = false)
        {
            // Here the branch turns on scene_id, not project_id as in CreateAsset. An input with a
            // project but no scene goes to UpdateTeamAsset.
            if (input.scene_id != null)
            {
                var response = await Mutation<UpdateAssetResponse>(
                    query: TeamSchema.Mutations.UpdateAsset,
                    variables: new
                    {
                        input = input
                    },
                    throwOnError: throwOnError
                );
                return response?.Data.UpdateAsset;
            }
            else
            {
                var teamRes = await Mutation<UpdateTeamAssetResponse>(
                    query: TeamSchema.Mutations.UpdateTeamAsset,
                    variables: new
                    {
                        input = input
                    },
                    throwOnError: throwOnError
                );
                return teamRes?.Data.UpdateTeamAsset;
            }
        }
        
        public async Task<RmpAssetGroup> UpdateAssetGroup(RmpAssetGroupInput input)
        {
            // Throws on error. The result is read without a null check.
            var response = await Mutation<UpdateAssetGroupResponse>(
                query: TeamSchema.Mutations.UpdateAssetGroup,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response.Data.UpdateAssetGroup;
        }

        /// <summary>
        /// Deletes a <see cref="RmpAsset"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpAssetInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpAsset> DeleteAsset(RmpAssetInput input, bool throwOnError = false)
        {
            // Done before the scene_id branch, so both delete mutations receive the default.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            // As in UpdateAsset, a null scene_id sends the request to the team-level
            // DeleteTeamAsset mutation.
            if (input.scene_id != null)
            {
                var response = await Mutation<DeleteAssetResponse>(
                    query: TeamSchema.Mutations.DeleteAsset,
                    variables: new
                    {
                        input = input
                    },
                    throwOnError: throwOnError
                );
                return response?.Data.DeleteAsset;
            }
            else
            {
                var teamRes = await Mutation<DeleteTeamAssetResponse>(
                   query: TeamSchema.Mutations.DeleteTeamAsset,
                   variables: new
                   {
                       input = input
                   },
                   throwOnError: throwOnError
                );
                return teamRes?.Data.DeleteTeamAsset;
            }
        }
        
        public async Task<RmpAssetGroup> DeleteAssetGroup(RmpAssetGroupInput input)
        {
            // Throws on error. The result is read without a null check.
            var response = await Mutation<DeleteAssetGroupResponse>(
                query: TeamSchema.Mutations.DeleteAssetGroup,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response.Data.DeleteAssetGroup;
        }
        
        public async Task<RmpTexture> CreateTextureV2(RmpTextureInput input)
        {
            // Always throws on error.
            var response = await Mutation<CreateTextureV2Response>(
                query: TeamSchema.Mutations.CreateTextureV2,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response?.Data.CreateTextureV2;
        }

        public async Task<RmpTexture> DeleteTexture(RmpTextureInput input)
        {
            // Failures return null instead of throwing, unlike create and update.
            var response = await Mutation<DeleteTextureResponse>(
                query: TeamSchema.Mutations.DeleteTexture,
                variables: new
                {
                    input = input
                },
                throwOnError: false
            );
            return response?.Data.DeleteTexture;
        }
         public async Task<RmpTexture> UpdateTexture(RmpTextureInput input)
        {
            // Always throws on error.
            var response = await Mutation<UpdateTextureResponse>(
                query: TeamSchema.Mutations.UpdateTexture,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response?.Data.UpdateTexture;
        }
        
        /// <summary>
        /// Uploads team member avatar
        /// </summary>
        /// <param name="base64_string">avatar image in base64 format</param>
        public async Task<RmpUserAvatar> UploadUserAvatar(string base64_string)
        {
            // The whole image travels as a base64 string in the variables. Errors return null.
            var response = await Mutation<UploadUserAvatarResponse>(
                query: TeamSchema.Mutations.UploadUserAvatar,
                variables: new
                {
                    base64_string = base64_string
                },
                throwOnError: false
            );
            return response?.Data.UploadUserAvatar;
        }
        
        /// <summary>
        /// Creates a <see cref="RmpTeamUsersLastSeen"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpTeamUsersLastSeenInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpTeamUsersLastSeen> CreateTeamUsersLastSeen(RmpTeamUsersLastSeenInput input)
        {
            // Same defaulting. DeleteTeamUsersLastSeen leaves event_properties untouched.
            if (string.IsNullOrWhiteSpace(input.event_properties))
            {
                input.event_properties = _defaultEventProperties;
            }

            var response = await Mutation<CreateTeamUsersLastSeenResponse>(
                query: TeamSchema.Mutations.createTeamUsersLastSeen,
                variables: new
                {
                    input = input
                },
                throwOnError: false
            );
            return response?.Data.CreateTeamUsersLastSeen;
        }

        /// <summary>
        /// Deletes a <see cref="RmpTeamUsersLastSeen"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpTeamUsersLastSeenInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpTeamUsersLastSeen> DeleteTeamUsersLastSeen(RmpTeamUsersLastSeenInput input)
        {
            // Errors are swallowed.
            var response = await Mutation<DeleteTeamUsersLastSeenResponse>(
                query: TeamSchema.Mutations.deleteTeamUsersLastSeen,
                variables: new
                {
                    input = input
                },
                throwOnError: false
            );
            return response?.Data.DeleteTeamUsersLastSeen;
        }
        
        /// <summary>
        /// Creates a team <see cref="RmpPreset"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpPresetInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpPreset> CreatePreset(RmpPresetInput input, bool throwOnError = false)
        {
            // Uses the caller's throwOnError setting.
            var response = await Mutation<CreateTeamPresetResponse>(
                query: TeamSchema.Mutations.CreateTeamPreset,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError 
            );
            return response?.Data.CreateTeamPreset;
        }

        /// <summary>
        /// Updates a team <see cref="RmpPreset"/>.
        /// </summary>
        /// <param name="input">A <see cref="RmpPresetInput"/> instance containing all the parameters for this request.</param>
        /// <returns></returns>
        public async Task<RmpPreset> UpdatePreset(RmpPresetInput input, bool throwOnError = false)
        {
            var response = await Mutation<UpdateTeamPresetResponse>(
                query: TeamSchema.Mutations.UpdateTeamPreset,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.UpdateTeamPreset;
        }

        /// <summary>
        /// Deletes team <see cref="RmpPreset"/>.
        /// </summary>
        /// <param name="presetId">Preset Id.</param>
        /// <param name="teamId">Team Id.</param>
        /// <returns></returns>
        public async Task<RmpPreset> DeletePreset(string presetId, TeamId teamId, bool throwOnError = false)
        {
            // Takes ids directly instead of an input object.
            var response = await Mutation<DeleteTeamPresetResponse>(
                query: TeamSchema.Mutations.DeleteTeamPreset,
                variables: new
                {
                    preset_id = presetId,
                    team_id = teamId
                },
                throwOnError: throwOnError
            );
            return response?.Data.DeleteTeamPreset;
        }
        
         public async Task<RmpProjectSceneThumbnail> UploadSceneOrProjectThumbnail(RmpProjectSceneThumbnailInput input, bool throwOnError = false)
        {
        
            // One mutation serves both project and scene thumbnails. The input decides which one
            // is meant.
            var response = await Mutation<UploadSceneOrProjectThumbnailResponse>(
                query: TeamSchema.Mutations.UploadSceneOrProjectThumbnail,
                variables: new
                {
                    input = input
                },
                throwOnError: throwOnError
            );
            return response?.Data.UploadSceneOrProjectThumbnail;
        }

        public async Task<RmpAssetChanges> SyncSceneAssetChanges(RmpSyncAssetChangesInput input)
        {
            // Always throws on error.
            var response = await Mutation<SyncSceneAssetChangesResponse>(
                query: TeamSchema.Mutations.SyncSceneAssetChanges,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response?.Data.SyncSceneAssetChanges;
        }
        
        public async Task<RmpCopySampleAssetsResult> CopySampleAssetsToNewScene(RmpCopySampleAssetsInput input)
        {
            // Throws on error. The result is read without a null check.
            var response = await Mutation<CopySampleAssetsToNewSceneResponse>(
                query: TeamSchema.Mutations.CopySampleAssetsToNewScene,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response.Data.CopySampleAssetsToNewScene;
        }
        
        public async Task<RmpAsset> CreateAssetV2(RmpCreateAsset input)
        {
            // Unlike CreateAsset, this does not default event_properties and does not branch on
            // project_id.
            var response = await Mutation<CreateAssetV2Response>(
                    query: TeamSchema.Mutations.CreateAssetV2,
                    variables: new
                    {
                        input = input
                    },
                    throwOnError: true
                );
            return response?.Data.CreateAssetV2;
        }
        
        public async Task<RmpAssetGroup> CreateAssetGroupV2(RmpAssetGroupInputV2 input)
        {
            // Always throws on error.
            var response = await Mutation<CreateAssetGroupV2Response>(
                query: TeamSchema.Mutations.CreateAssetGroupV2,
                variables: new
                {
                    input = input
                },
                throwOnError: true
            );
            return response?.Data.CreateAssetGroupV2;
        }

        /// <summary>
        /// Begins listening for project event subscriptions from the backend. 
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToProjectEvents(TeamId teamId, Action<RmpProject> handler)
        {
            // The returned task reports whether subscribing succeeded. The handler runs for each
            // message.
            return Subscribe<OnProjectEventResponse>(
                query: TeamSchema.Subscriptions.OnProjectEvent(teamId),
                onMessage: response =>
                {
                    handler.Invoke(response.Data.OnProjectEvent);
                });
        }
        
        /// <summary>
        /// Begins listening for invalid event subscriptions from the backend. 
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToInvalidEvents(TeamId teamId, Action<RmpProject> handler)
        {
            var subscription = TeamSchema.Subscriptions.OnProjectEvent(teamId);
            // Reuses the project-event subscription document and renames the operation by plain
            // text replacement. Every occurrence of "onProjectEvent" in that document is changed,
            // not only the field name.
            subscription = subscription.Replace("onProjectEvent", "onInvalidEvent");
            // The reply is still read as OnProjectEventResponse, so the handler is given whatever
            // that type binds from the message.
            return Subscribe<OnProjectEventResponse>(
                query: subscription,
                onMessage: response =>
                {
                    handler.Invoke(response.Data.OnProjectEvent);
                });
        }

        /// <summary>
        /// Stops listening for project events
        /// </summary>
        /// <param name="teamId"></param>
        public void UnsubscribeToProjectEvents(TeamId teamId)
        {
            // Rebuilds the same document used to subscribe, so the teamId must match the one
            // subscribed with.
            Unsubscribe(TeamSchema.Subscriptions.OnProjectEvent(teamId));
        }

        /// <summary>
        /// Begins listening for scene event subscriptions from the backend. 
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToSceneEvents(TeamId teamId, Action<RmpScene> handler)
        {
            // A null projectId subscribes to scene events for the whole team.
            return SubscribeToSceneEvents(teamId, null, handler);
        }

        /// <summary>
        /// Begins listening for scene event subscriptions from the backend.
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="projectId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToSceneEvents(TeamId teamId, ProjectId projectId, Action<RmpScene> handler)
        {
            return Subscribe<OnSceneEventResponse>(
                query: TeamSchema.Subscriptions.OnSceneEvent(teamId, projectId),
                onMessage: response =>
                {
                    handler.Invoke(response.Data.OnSceneEvent);
                });
        }

        /// <summary>
        /// Stops listening for scene events
        /// </summary>
        /// <param name="teamId"></param>
        public void UnsubscribeToSceneEvents(TeamId teamId, ProjectId projectId = null)
        {
            // Pass the same projectId used when subscribing, or null if none was given.
            Unsubscribe(TeamSchema.Subscriptions.OnSceneEvent(teamId, projectId));
        }

        /// <summary>
        /// Begins listening for asset event subscriptions from the backend. 
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToAssetEvents(TeamId teamId, Action<RmpAsset> handler)
        {
            return Subscribe<OnAssetEventResponse>(
                query: TeamSchema.Subscriptions.OnAssetEvent(teamId),
                onMessage: response =>
                {
                    handler.Invoke(response.Data.OnAssetEvent);
                });
        }

        /// <summary>
        /// Stops listening for asset events
        /// </summary>
        /// <param name="teamId"></param>
        public void UnsubscribeToAssetEvents(TeamId teamId)
        {
            // Must use the same teamId as the subscription.
            Unsubscribe(TeamSchema.Subscriptions.OnAssetEvent(teamId));
        }

        /// <summary>
        /// Stops listening for scene asset events
        /// </summary>
        /// <param name="sceneId"></param>
        public void UnsubscribeToSceneAssetEvents(SceneId sceneId)
        {
            // Must use the same sceneId as SubscribeToSceneAssetEvents.
            Unsubscribe(TeamSchema.Subscriptions.OnSceneAssetEvent(sceneId));
        }

        /// <summary>
        /// Begins listening for Scene Asset (Model or Group) event subscriptions from the backend.
        /// Pass a Handler to receive updates when subscribed events fire
        /// </summary>
        /// <param name="sceneId"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public Task<bool> SubscribeToSceneAssetEvents(SceneId sceneId, Action<RmpAsset> handler)
        {
            // Subscribes per scene, not per team.
            return Subscribe<OnSceneAssetEventResponse>(
                query: TeamSchema.Subscriptions.OnSceneAssetEvent(sceneId),
                onMessage: response =>
                {
                    handler.Invoke(response.Data.OnSceneAssetEvent);
                });
        }

        /// <summary>
        /// Provides thumb url for a sample asset (existing inside Amazon S3)
        /// </summary>
        /// <returns></returns>
        public string GetPlaceholderThumbnailURLForAsset()
        {
            // Always builds from the Development CDN, whatever environment this instance was
            // created with.
            var uri = new UriBuilder(JalvorixUrls.GetTeamCdnUrl(AuthEnvironment.Development) + "/thumbnail/placeholder.jpg");
            return uri.ToString();
        }
        
        /// <summary>
        /// Provides thumb url for an asset
        /// </summary>
        /// <returns></returns>
        public string GetThumbnailURLForAsset(TeamId teamId, AssetId assetId)
        {
            // Gives <cdn>/thumbnail/<teamId>/<assetId>.jpg; for example team t1 and asset a9 give
            // ".../thumbnail/t1/a9.jpg". The ids go in through their string form.
            var uri = new UriBuilder($"{JalvorixUrls.GetTeamCdnUrl(_env)}/thumbnail/{teamId}/{assetId}.jpg");
            return uri.ToString();
        }
        
        /// <summary>
        /// Provides URL for an asset via the CDN
        /// </summary>
        /// <returns></returns>
        public string GetPreviewURLForAsset(TeamId teamId, AssetId assetId)
        {
            // Gives <cdn>/preview/<teamId>/<assetId>.asset, the same layout as the asset thumbnail
            // but with a different folder and extension.
            var uri = new UriBuilder($"{JalvorixUrls.GetTeamCdnUrl(_env)}/preview/{teamId}/{assetId}.asset");
            return uri.ToString();
        }
        
        /// <summary>
        /// Provides URL for a texture via the CDN
        /// </summary>
        /// <returns></returns>
        public string GetTextureURLForAsset(string textureId, AssetId assetId)
        {
            // The asset id comes first and the texture id second. This is the reverse of the
            // parameter order, and no extension is added.
            var uri = new UriBuilder($"{JalvorixUrls.GetTeamCdnUrl(_env)}/texture/{assetId}/{textureId}");
            return uri.ToString();
        }
        
        /// <summary>
        /// Provides project/scene thumbnail URLs
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="thumb_last_modified"></param>
        /// <returns></returns>
        public string GetThumbnailURLForProject(ProjectId projectId, int thumb_last_modified)
        {
            // The modification value is part of the path, so a different value gives a different
            // address. For example project p1 with 1700 gives ".../thumbnail/project/p1/1700.jpg".
            var uri = new UriBuilder(JalvorixUrls.GetTeamCdnUrl(_env)+"/thumbnail/project/"+ $"{projectId}/{thumb_last_modified}.jpg");
            return uri.ToString();
        }
        
        public string GetThumbnailURLForScene(SceneId sceneId)
        {
            // Unlike project thumbnails, there is no version segment and no extension, so one
            // scene always maps to one address.
            var uri = new UriBuilder($"{JalvorixUrls.GetTeamCdnUrl(_env)}/thumbnail/scene/{sceneId}");
            return uri.ToString();
        }
    }
}
