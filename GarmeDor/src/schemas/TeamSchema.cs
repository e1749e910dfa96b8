using System;
using Jalvorix.Configuration;
using GarmeDor.models.ValueObjects;
using Entities;

namespace GarmeDor.schemas
{
    // ReSharper disable once InconsistentNaming
    class TeamSchema
    {
        private const string PROJECT_FIELDS = @"
                        project_id
                        team_id
                        name
                        last_modified
                        created_by
                        created_at
                        operation
                        thumbnail_last_modified
                        is_deleted";

        private const string SCENE_FIELDS = @"
                        team_id
                        project_id
                        scene_id
                        source_team_id
                        source_project_id
                        source_scene_id
                        name
                        last_modified
                        created_by
                        created_at
                        operation
                        thumbnail_last_modified
                        is_deleted";

        private const string ASSET_FIELDS = @"
                        team_id
                        asset_id
                        scene_id
                        project_id
                        asset_reference
                        scene_asset_reference
                        name
                        asset_type
                        asset_subtype
                        clip_subtype
                        last_modified
                        created_at
                        created_by
                        file_last_modified
                        thumb_size_jpg
                        thumb_size_png
                        thumb_size_entities
                        fbx_size
                        operation
                        folder_path
                        folder_id
                        take_metadata
                        is_deleted
                        server_sync_ts
                        temp_id";

        private const string ASSET_GROUP_FIELDS = @"
            group_id
            scene_id
            project_id
            team_id
            name
            asset_ids
            created_by
            created_at
            last_modified
            operation
            is_deleted
            assets
            {
                team_id
                asset_id
                scene_id
                project_id
                name
                asset_type
                asset_subtype
                clip_subtype
                last_modified
                created_at
                created_by
                file_last_modified
                thumb_size_jpg
                thumb_size_png
                folder_path
                folder_id
                take_metadata
                is_deleted
                server_sync_ts
                temp_id
            }";

        private const string ASSET_CHANGE_FIELDS = @"
            scene_id
            asset_id
            last_server_ts
            change_list {
                scene_id
                asset_id
                id
                index
                client_ts
                server_ts
                created_by
                property_path
                property_data
            }
            changes_s3_url";

        private const string USER_AVATAR_FIELDS = @"
            user_id
            image_url";

        private const string TEAM_USERS_LAST_SEEN_FIELDS = @"
            team_id
            user_id
            last_seen";

        private const string TEAM_AVATAR_FIELDS = @"
            team_id
            image_url";

        private const string TEAM_ASSET_COUNT_FIELDS = @"
            team_id
            asset_count";

        private const string PRESET_FIELDS = @"
            preset_id
            team_id
            user_id
            name
            preset_type
            preset_data
            last_modified
            created_at
            created_by
            is_deleted
            operation";

        private const string TEXTURE_FIELDS = @"
            team_id
            project_id
            scene_id
            asset_id
            texture_id
            name
            created_by
            md5
            created_at
            file_last_modified
            file_size
            is_deleted
            last_modified";

        private const string UPLOAD_PROJECT_OR_SCENE_THUMB_FIELDS = @"
            project_id
            scene_id
            thumb_url
        ";

        private const string COPY_SAMPLE_ASSETS_RESULT_FIELDS = @"
             destination_project {
                project_id
                name
                team_id
                created_at
                created_by
                last_modified
                thumbnail_last_modified
              }
              destination_scene {
                team_id
                scene_id
                name
                project_id
                created_at
                created_by
                last_modified
                thumbnail_last_modified
              }
              sample_scene_to_copy {
                team_id
                scene_id
                name
                project_id
                created_at
                created_by
                last_modified
                thumbnail_last_modified
              }
        ";

        private const string TEMP_ASSET_URL_FIELDS = @"
            temp_id
	        temp_asset_url
            multipart_key
            multipart_upload_id
            multipart_urls
        ";

        private const string PROMO_TILE_FIELDS = @"
            id
            Name
            Title
            Category
            ImageUrl
            Link
            CreatedAt
            UpdatedAt
        ";

        #region Queries V2

        public static class Queries
        {
            public static readonly string ListProjects = $@"query($team_id: ID!){{
                      listProjects(team_id: $team_id) {{{PROJECT_FIELDS}}}}}";

            public static readonly string ListProjectsWithScenes = $@"query($team_id: ID!){{
                      listProjects(team_id: $team_id) {{{PROJECT_FIELDS} scenes {{{SCENE_FIELDS}}}}}}}";

            public static readonly string ListPromoTiles = $@"query($input: PromoTilesInput!){{
                      listPromoTiles(input: $input) {{{PROMO_TILE_FIELDS}}}}}";

            public static readonly string ListScenes = $@"query($team_id: ID! $project_id: ID!){{
                      listScenes(team_id: $team_id, project_id: $project_id) {{{SCENE_FIELDS}}}}}";

            public static readonly string ListAssets = $@"query($project_id: ID! $scene_id: ID!){{
                      listAssets(project_id: $project_id, scene_id: $scene_id) {{{ASSET_FIELDS}}}}}";

            public static readonly string ListAssetGroups = $@"query($project_id: ID! $scene_id: ID!){{
                      listAssetGroups(project_id: $project_id, scene_id: $scene_id) {{{ASSET_GROUP_FIELDS}}}}}";

            public static readonly string ListTeamAssets = $@"query($team_id: ID!){{
                      listTeamAssets(team_id: $team_id) {{{ASSET_FIELDS}}}}}";

            public static readonly string ListSampleScenes = $@"query {{
                      listSampleScenes {{{SCENE_FIELDS}}}}}";

            public static readonly string GetAssetUrl = $@"query($input: GetAssetUrlInput!){{
                      getAssetUrl(input: $input)}}";

            public static readonly string GetAssetUrlV2 = $@"query($input: GetAssetUrlInput!){{
                      getAssetUrlV2(input: $input){{{TEMP_ASSET_URL_FIELDS}}}}}";

            public static readonly string GetUserAvatar = $@"query{{
                      getUserAvatar{{{USER_AVATAR_FIELDS}}}  }}";

            public static readonly string getTeamAvatars = $@"query($team_id: ID!){{
                      getTeamAvatars(team_id: $team_id){{{USER_AVATAR_FIELDS}}}}}";

            public static readonly string listTeamUsersLastSeen = $@"query($team_id: ID!){{
                    listTeamUsersLastSeen(team_id: $team_id){{{TEAM_USERS_LAST_SEEN_FIELDS}}}}}";

            public static readonly string getTeamAvatar = $@"query($team_id: ID!){{
                      getTeamAvatar(team_id: $team_id){{{TEAM_AVATAR_FIELDS}}}}}";

            public static readonly string GetTeamAssetsCount = $@"query($team_id: ID!){{
                    getTeamAssetsCount(team_id: $team_id){{{TEAM_ASSET_COUNT_FIELDS}}}}}";

            public static readonly string ListTeamPresets = $@"query($team_id: ID!, $preset_type: PresetType){{
                      listTeamPresets(team_id: $team_id, preset_type: $preset_type) {{{PRESET_FIELDS}}}}}";

            public static readonly string ListSceneTextures = $@"query($scene_id: ID!, $team_id: ID!){{
                      listSceneTextures(scene_id: $scene_id, team_id: $team_id) {{{TEXTURE_FIELDS}}}}}";

            public static readonly string ListTeamTextures = $@"query($team_id: ID!){{
                      listTeamTextures(team_id: $team_id) {{{TEXTURE_FIELDS}}}}}";

            public static readonly string GetTextureUploadUrls = $@"query($input: GetTextureUrlsInput!){{
                    getTextureUploadUrls(input: $input){{texture_id url}}}}";

            public static readonly string GetSignedUploadUrlAssetChanges = $@"query($input: GetUploadUrlAssetChangesInput!){{
                      getSignedUploadUrlAssetChanges(input: $input)}}";

            public static readonly string LoadSceneAssetChanges = $@"query($input: LoadAssetChangesInput!){{
                      loadSceneAssetChanges(input: $input) {{{ASSET_CHANGE_FIELDS}}}}}";
        }

        public static class Mutations
        {
            public static readonly string CreateProject = $@"mutation($input: CreateProjectInput!){{
                      createProject(input: $input) {{{PROJECT_FIELDS}}}}}";

            public static readonly string UpdateProject = $@"mutation($input: ProjectInput!){{
                      updateProject(input: $input) {{{PROJECT_FIELDS}}}}}";

            public static readonly string DeleteProject = $@"mutation($input: ProjectInput!){{
                      deleteProject(input: $input) {{{PROJECT_FIELDS}}}}}";

            public static readonly string CopyScene = $@"mutation($input: CopySceneInput!){{
                      copyScene(input: $input) {{{SCENE_FIELDS}}}}}";

            public static readonly string CreateScene = $@"mutation($input: CreateSceneInput!){{
                      createScene(input: $input) {{{SCENE_FIELDS}}}}}";

            public static readonly string UpdateScene = $@"mutation($input: SceneInput!){{
                      updateScene(input: $input) {{{SCENE_FIELDS}}}}}";

            public static readonly string DeleteScene = $@"mutation($input: SceneInput!){{
                      deleteScene(input: $input) {{{SCENE_FIELDS}}}}}";

            public static readonly string CreateAsset = $@"mutation($input: CreateAssetInput!){{
                      createAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string CreateAssetGroup = $@"mutation($input: AssetGroupInput!){{
                      createAssetGroup(input: $input) {{{ASSET_GROUP_FIELDS}}}}}";

            public static readonly string UpdateAsset = $@"mutation($input: AssetInput!){{
                      updateAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string UpdateAssetGroup = $@"mutation($input: AssetGroupInput!){{
                      updateAssetGroup(input: $input) {{{ASSET_GROUP_FIELDS}}}}}";

            public static readonly string DeleteAsset = $@"mutation($input: AssetInput!){{
                      deleteAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string DeleteAssetGroup = $@"mutation($input: AssetGroupInput!){{
                      deleteAssetGroup(input: $input) {{{ASSET_GROUP_FIELDS}}}}}";

            public static readonly string CreateTeamAsset = $@"mutation($input: CreateAssetInput!){{
                      createTeamAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string UpdateTeamAsset = $@"mutation($input: AssetInput!){{
                      updateTeamAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string DeleteTeamAsset = $@"mutation($input: AssetInput!){{
                      deleteTeamAsset(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string UploadUserAvatar = $@"mutation($base64_string: String!){{
                        uploadUserAvatar(base64_string: $base64_string) {{{USER_AVATAR_FIELDS}}}}}";

            public static readonly string createTeamUsersLastSeen = $@"mutation($input: TeamUsersLastSeenInput!){{
                        createTeamUsersLastSeen(input: $input) {{{TEAM_USERS_LAST_SEEN_FIELDS}}}}}";

            public static readonly string deleteTeamUsersLastSeen = $@"mutation($input: TeamUsersLastSeenInput!){{
                        deleteTeamUsersLastSeen(input: $input){{{TEAM_USERS_LAST_SEEN_FIELDS}}}}}";

            public static readonly string CreateTeamPreset = $@"mutation($input: PresetInput!){{
                    createTeamPreset(input: $input){{{PRESET_FIELDS}}}}}";

            public static readonly string UpdateTeamPreset = $@"mutation($input: PresetInput!){{
                    updateTeamPreset(input: $input){{{PRESET_FIELDS}}}}}";

            public static readonly string DeleteTeamPreset = $@"mutation($preset_id: ID!, $team_id: ID!){{
                    deleteTeamPreset(preset_id: $preset_id, team_id: $team_id){{{PRESET_FIELDS}}}}}";

            public static readonly string CreateTextureV2 = $@"mutation($input: TextureInput!){{
                    createTextureV2(input: $input){{{TEXTURE_FIELDS}}}}}";

            public static readonly string DeleteTexture = $@"mutation($input: TextureInput!){{
                    deleteTexture(input: $input){{{TEXTURE_FIELDS}}}}}";

            public static readonly string UpdateTexture = $@"mutation($input: TextureInput!){{
                    updateTexture(input: $input){{{TEXTURE_FIELDS}}}}}";

            public static readonly string UploadSceneOrProjectThumbnail = $@"mutation($input: UploadSceneOrProjectThumbnailInput!){{
                    uploadSceneOrProjectThumbnail(input: $input){{{UPLOAD_PROJECT_OR_SCENE_THUMB_FIELDS}}}}}";

            public static readonly string SyncSceneAssetChanges = $@"mutation($input: SyncAssetChangesInput!){{
                      syncSceneAssetChanges(input: $input) {{{ASSET_CHANGE_FIELDS}}}}}";

            public static readonly string CopySampleAssetsToNewScene = $@"mutation($input: CopySampleAssetsInput!){{
                    copySampleAssetsToNewScene(input: $input){{{COPY_SAMPLE_ASSETS_RESULT_FIELDS}}}}}";

            public static readonly string CreateAssetV2 = $@"mutation($input: CreateAssetInput!){{
                      createAssetV2(input: $input) {{{ASSET_FIELDS}}}}}";

            public static readonly string CreateAssetGroupV2 = $@"mutation($input: AssetGroupInput!){{
                      createAssetGroupV2(input: $input) {{{ASSET_GROUP_FIELDS}}}}}";
        }

        #endregion

        public static class Subscriptions
        {
            public static string OnProjectEvent(TeamId teamId) => $@"subscription {{ onProjectEvent(team_id: ""{teamId}""){{ {PROJECT_FIELDS} }}}} ";
            
            public static string OnSceneEvent(TeamId teamId, ProjectId projectId)
            {
                if (projectId != null)
                    return $@"subscription {{ onSceneEvent(team_id: ""{teamId}"", project_id: ""{projectId}""){{ {SCENE_FIELDS} }}}} ";
                
                return $@"subscription {{ onSceneEvent(team_id: ""{teamId}""){{ {SCENE_FIELDS} }}}} ";
            }

            public static string OnSceneAssetEvent(SceneId sceneId) => $@"subscription {{ onSceneAssetEvent(scene_id: ""{sceneId}""){{ {ASSET_FIELDS} }}}} ";

            public static string OnAssetEvent(TeamId teamId) => $@"subscription {{ onAssetEvent(team_id: ""{teamId}""){{ {ASSET_FIELDS} }}}} ";
        }
    }
}
