/*
 * Internal deserialization targets for Team API results covering projects, scenes, assets, asset
 * groups, textures, presets, avatars, promo tiles, last-seen records and scene asset changes. Read
 * results come first, then create, update, delete and sync results, and each class carries exactly
 * one settable property typed to that result's shape. A property whose name matches no field in
 * the data is left at its default.
 */
using System.Collections.Generic;
using GarmeDor.models.assets;

namespace GarmeDor.models.responses
{
  /// <summary>
  /// Each wraps one Team API result under a property named after its root field, so the JSON
  /// field maps onto it by name.
  /// </summary>
  internal class ListProjectsResponse
  {
    public List<RmpProject> ListProjects {get; set;}
  }
  internal class ListProjectsWithScenesResponse
  {
    /// <summary>
    /// Reads the same ListProjects field as ListProjectsResponse but into RmpProjectWithScenesDTO,
    /// so the class chosen decides which shape the projects get.
    /// </summary>
    public List<RmpProjectWithScenesDTO> ListProjects {get; set;}
  }
  internal class ListScenesResponse
  {
    public List<RmpScene> ListScenes {get; set;}
  }
  internal class ListAssetsResponse
  {
    public List<RmpAsset> ListAssets {get; set;}
  }
  internal class ListTeamAssetsResponse
  {
    public List<RmpAsset> ListTeamAssets {get; set;}
  }
  internal class ListSampleScenesResponse
  {
    public List<RmpScene> ListSampleScenes {get; set;}
  }
  internal class ListAssetGroupsResponse
  {
    public List<RmpAssetGroup> ListAssetGroups {get; set;}
  }
  /// <summary>
  /// GetAssetUrl yields a bare string, while GetAssetUrlV2 below yields an RmpTempAssetUrl object
  /// instead.
  /// </summary>
  internal class GetAssetUrlResponse
  {
    public string GetAssetUrl {get; set;}
  }
  internal class GetAssetUrlV2Response
  {
    public RmpTempAssetUrl GetAssetUrlV2 {get; set;}
  }
  internal class ListPromoTilesResponse
  {
    public List<RmpPromoTile> ListPromoTiles {get; set;}
  }
  internal class ListTeamUsersLastSeenResponse
  {
    public List<RmpTeamUsersLastSeen> ListTeamUsersLastSeen {get; set;}
  }
  internal class GetTeamAvatarResponse
  {
    public RmpTeamAvatar GetTeamAvatar {get; set;}
  }
  /// <summary>
  /// The class name breaks the pattern, but matching uses the property name GetTeamAssetsCount, so
  /// renaming that property would stop it being filled.
  /// </summary>
  internal class RmpTeamAssetCountResponse
  {
    public RmpTeamAssetCount GetTeamAssetsCount {get; set;}
  }
  internal class ListTeamPresetsResponse
  {
    public List<RmpPreset> ListTeamPresets {get; set;}
  }
  internal class ListSceneTexturesResponse
  {
    public List<RmpTexture> ListSceneTextures {get; set;}
  }
  internal class ListTeamTexturesResponse
  {
    public List<RmpTexture> ListTeamTextures {get; set;}
  }
  /// <summary>
  /// Texture upload URLs come back as a list of RmpTextureUrl objects.
  /// </summary>
  internal class GetTextureUploadUrlsResponse
  {
    public List<RmpTextureUrl> GetTextureUploadUrls {get; set;}
  }
  internal class GetUserAvatarResponse
  {
    public RmpUserAvatar GetUserAvatar {get; set;}
  }
  internal class GetTeamAvatarsResponse
  {
    public List<RmpUserAvatar> GetTeamAvatars {get; set;}
  }
  /// <summary>
  /// A signed upload URL returned as a plain string.
  /// </summary>
  internal class GetSignedUploadUrlAssetChangesResponse
  {
    public string GetSignedUploadUrlAssetChanges {get; set;}
  }
  /// <summary>
  /// Loading and syncing asset changes (SyncSceneAssetChangesResponse below) both deserialize into
  /// RmpAssetChanges.
  /// </summary>
  internal class LoadSceneAssetChangesResponse
  {
    public RmpAssetChanges LoadSceneAssetChanges {get; set;}
  }
  /// <summary>
  /// Create, update and delete for the same entity share that entity's result type; for example,
  /// DeleteProject still yields an RmpProject.
  /// </summary>
  internal class CreateProjectResponse
  {
    public RmpProject CreateProject {get; set;}
  }
  internal class UpdateProjectResponse
  {
    public RmpProject UpdateProject {get; set;}
  }
  internal class DeleteProjectResponse
  {
    public RmpProject DeleteProject {get; set;}
  }
  internal class CopySceneResponse
  {
    public RmpScene CopyScene {get; set;}
  }
  internal class CreateSceneResponse
  {
    public RmpScene CreateScene {get; set;}
  }
  internal class UpdateSceneResponse
  {
    public RmpScene UpdateScene {get; set;}
  }
  internal class DeleteSceneResponse
  {
    public RmpScene DeleteScene {get; set;}
  }
  /// <summary>
  /// Each asset mutation has a Team variant alongside it (CreateTeamAsset, UpdateTeamAsset,
  /// DeleteTeamAsset), with its own property but the same RmpAsset type.
  /// </summary>
  internal class CreateAssetResponse
  {
    public RmpAsset CreateAsset {get; set;}
  }
  internal class CreateTeamAssetResponse
  {
    public RmpAsset CreateTeamAsset {get; set;}
  }
  internal class UpdateAssetResponse
  {
    public RmpAsset UpdateAsset {get; set;}
  }
  internal class UpdateTeamAssetResponse
  {
    public RmpAsset UpdateTeamAsset {get; set;}
  }
  internal class DeleteAssetResponse
  {
    public RmpAsset DeleteAsset {get; set;}
  }
  internal class DeleteTeamAssetResponse
  {
    public RmpAsset DeleteTeamAsset {get; set;}
  }
  /// <summary>
  /// The V2 create calls keep the same result types as the plain ones; only the field name changes.
  /// </summary>
  internal class CreateAssetV2Response
  {
    public RmpAsset CreateAssetV2 {get; set;}
  }
  internal class CreateAssetGroupResponse
  {
    public RmpAssetGroup CreateAssetGroup {get; set;}
  }
  internal class UpdateAssetGroupResponse
  {
    public RmpAssetGroup UpdateAssetGroup {get; set;}
  }
  internal class DeleteAssetGroupResponse
  {
    public RmpAssetGroup DeleteAssetGroup {get; set;}
  }
  internal class CreateAssetGroupV2Response
  {
    public RmpAssetGroup CreateAssetGroupV2 {get; set;}
  }
  internal class CreateTextureV2Response
  {
    public RmpTexture CreateTextureV2 {get; set;}
  }
  internal class DeleteTextureResponse
  {
    public RmpTexture DeleteTexture {get; set;}
  }
  /// <summary>
  /// Last-seen records and presets have only create and delete results here, with no update.
  /// </summary>
  internal class CreateTeamUsersLastSeenResponse
  {
    public RmpTeamUsersLastSeen CreateTeamUsersLastSeen {get; set;}
  }
  internal class DeleteTeamUsersLastSeenResponse
  {
    public RmpTeamUsersLastSeen DeleteTeamUsersLastSeen {get; set;}
  }
  internal class CreateTeamPresetResponse
  {
    public RmpPreset CreateTeamPreset {get; set;}
  }
  internal class DeleteTeamPresetResponse
  {
    public RmpPreset DeleteTeamPreset {get; set;}
  }
  internal class SyncSceneAssetChangesResponse
  {
    public RmpAssetChanges SyncSceneAssetChanges {get; set;}
  }
  /// <summary>
  /// Has its own RmpCopySampleAssetsResult type rather than a scene or asset type.
  /// </summary>
  internal class CopySampleAssetsToNewSceneResponse
  {
    public RmpCopySampleAssetsResult CopySampleAssetsToNewScene {get; set;}
  }
}
