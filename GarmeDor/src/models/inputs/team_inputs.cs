/*
 * Defines the request payloads that the client serializes to JSON with Json.NET. Most property
 * names are snake_case and are sent as written, and ids use the typed value objects. The
 * asset-related inputs mirror the asset models: RmpAssetChangeInput and RmpSyncAssetChangesInput
 * pair with RmpAssetChange and RmpAssetChanges, and the RmpCreateAsset constructor turns enums
 * into the same strings that RmpAsset parses. Multipart upload data is split across
 * RmpAssetUrlInput for sizing, RmpMultipartPartInput for each finished part, and fields on
 * RmpCreateAsset.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

using Newtonsoft.Json.Converters;

namespace GarmeDor.models.inputs
{
  /// <summary>
  /// Request-side form of RmpAssetChange. It keeps only the id, client timestamp, path, data and
  /// index, and leaves out scene, asset, author and server timestamp.
  /// </summary>
  public class RmpAssetChangeInput
  {
    [JsonProperty("id")] public string Id { get; set; }
    public long client_ts { get; set; }
    public string property_path { get; set; }
    public string property_data { get; set; }
    [JsonProperty("index")] public int? Index { get; set; }
  }
  /// <summary>
  /// Group payload that lists member ids and also carries RmpCreateAsset entries, a temp_id and
  /// last_modified.
  /// </summary>
  public class RmpAssetGroupInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public string group_id{get;set;}
    public string name{get;set;}
    public AssetId[] asset_ids{get;set;}
    public bool is_deleted{get;set;}
    public string temp_id{get;set;}

    public RmpCreateAsset[] assets { get;set; }
    public long last_modified{get;set;}
  }
  /// <summary>
  /// Smaller group payload without asset_ids, temp_id or last_modified. Members appear only as
  /// RmpCreateAsset entries.
  /// </summary>
  public class RmpAssetGroupInputV2
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public string group_id{get;set;}
    public string name{get;set;}
    public bool is_deleted{get;set;}

    public RmpCreateAsset[] assets { get;set; }
  }
  /// <summary>
  /// Asset update payload. Unlike RmpCreateAsset, it has no asset_subtype, created_by,
  /// file_last_modified or temp_id.
  /// </summary>
  public class RmpAssetInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public string name{get;set;}
    public string scene_asset_reference{get;set;}
    public string take_metadata{get;set;}
    public string clip_subtype{get;set;}
    public string asset_type{get;set;}
    public string event_properties{get;set;}
    public string folder_path{get;set;}
    public bool is_deleted{get;set;}
    public FolderId folder_id{get;set;}
    public long created_at{get;set;}
    public long last_modified{get;set;}
  }
  /// <summary>
  /// Asks for an asset URL with an upload flag. multipart, when set, supplies the file size and
  /// part count.
  /// </summary>
  public class RmpAssetUrlInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public bool upload{get;set;}
    public RmpMultipartUrlInput multipart {get; set;}
  }
  /// <summary>
  /// Sends several analytics events in one call. distinct_id and client_id appear both here and on
  /// each event.
  /// </summary>
  public class RmpBatchEventInput
  {
    public RmpMixpanelInput[] events {get; set;}
    public string distinct_id{get;set;}
    public string client_id{get;set;}
  }
  public class RmpCheckoutInput
  {
    public TeamId team_id{get;set;}
    public string cart_id{get;set;}
    public string client{get;set;}
  }
  public class RmpCopySampleAssetsInput
  {
    public TeamId team_id{get;set;}
    public SceneId scene_id{get;set;}
    public ProjectId project_id{get;set;}

  }
  /// <summary>
  /// The first three ids name the source scene. The target_ fields give the team, project, name and
  /// creator of the copy.
  /// </summary>
  public class RmpCopySceneInput
  {
    public TeamId team_id {get; set;}
    public ProjectId project_id {get; set;}
    public SceneId scene_id {get; set;}

    public TeamId target_team_id {get; set;}
    public ProjectId target_project_id {get; set;}
    public string target_scene_name {get; set;}
    public UserId target_scene_created_by {get; set;}
  }
  /// <summary>
  /// Creation payload for one asset. The constructor fills the three type strings, and every other
  /// property is assigned afterwards.
  /// </summary>
  public class RmpCreateAsset
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public string name{get;set;}
    public string asset_type{get;set;}
    public string asset_subtype{get;set;}
    public string scene_asset_reference{get;set;}
    public string take_metadata{get;set;}
    public string clip_subtype{get;set;}
    public string event_properties{get;set;}
    public string folder_path{get;set;}
    public bool is_deleted{get;set;}
    public FolderId folder_id{get;set;}
    public long created_at{get;set;}
    public long last_modified{get;set;}
    public UserId created_by{get;set;}
    public long file_last_modified{get;set;}
    public string temp_id{get;set;}

    // Used for uploading asset.
    public string multipart_key;
    public string multipart_upload_id;
    public RmpMultipartPartInput[] multipart_parts;

    public string asset_upload_url{get;set;}
    /// <summary>
    /// Writes the same strings as RmpAsset's dictionaries. An enum value without a case leaves its
    /// string null, and an Undefined subtype or clip subtype leaves that string null, which
    /// RmpAsset reads back as Undefined. For example, (Take, clipSubType: Motion_Clip) gives
    /// asset_type "TAKE", asset_subtype null and clip_subtype "MOTION_CLIP".
    /// </summary>
    public RmpCreateAsset(
      RmpAssetType type,
      RmpAssetSubType subType = RmpAssetSubType.Undefined,
      RmpClipSubType clipSubType = RmpClipSubType.Undefined)
    {
      switch (type)
      {
        case RmpAssetType.Action:
          this.asset_type = "ACTION";
          break;
        case RmpAssetType.Actor:
          this.asset_type = "ACTOR";
          break;
        case RmpAssetType.Animation:
          this.asset_type = "ANIMATION";
          break;
        case RmpAssetType.Camera:
          this.asset_type = "CAMERA";
          break;
        case RmpAssetType.Character:
          this.asset_type = "CHARACTER";
          break;
        case RmpAssetType.Imported_Character:
          this.asset_type = "IMPORTED_CHARACTER";
          break;
        case RmpAssetType.Environment:
          this.asset_type = "ENVIRONMENT";
          break;
        case RmpAssetType.Light:
          this.asset_type = "LIGHT";
          break;
        case RmpAssetType.Prop:
          this.asset_type = "PROP";
          break;
        case RmpAssetType.Recording:
          this.asset_type = "RECORDING";
          break;
        case RmpAssetType.Take:
          this.asset_type = "TAKE";
          break;
        case RmpAssetType.Live_Input:
          this.asset_type = "LIVE_INPUT";
          break;
        case RmpAssetType.Folder:
          this.asset_type = "FOLDER";
          break;
        case RmpAssetType.ClipGroup:
          this.asset_type = "CLIP_GROUP";
          break;
      }
      switch (subType)
      {
        case RmpAssetSubType.Biped:
          this.asset_subtype = "BIPED";
          break;
        case RmpAssetSubType.Humanoid:
          this.asset_subtype = "HUMANOID";
          break;
      }
      switch (clipSubType)
      {
        case RmpClipSubType.Actor_Clip:
          this.clip_subtype = "ACTOR_CLIP";
          break;
        case RmpClipSubType.Character_Clip:
          this.clip_subtype = "CHARACTER_CLIP";
          break;
        case RmpClipSubType.Live_Actor_Clip:
          this.clip_subtype = "LIVE_ACTOR_CLIP";
          break;
        case RmpClipSubType.Motion_Clip:
          this.clip_subtype = "MOTION_CLIP";
          break;
      }
    }
  }
  public class RmpCreateProject
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public string name{get;set;}
    public string event_properties{get;set;}
    public long created_at{get;set;}
    public UserId created_by{get;set;}
    public long last_modified{get;set;}
  }
  /// <summary>
  /// Each target id has a source_ counterpart naming an existing team, project and scene.
  /// </summary>
  public class RmpCreateScene
  {
    public TeamId team_id{get;set;}
    public TeamId source_team_id{get;set;}
    public ProjectId project_id{get;set;}
    public ProjectId source_project_id{get;set;}
    public SceneId scene_id{get;set;}
    public SceneId source_scene_id{get;set;}
    public string name{get;set;}
    public string event_properties{get;set;}
    public long last_modified{get;set;}
    public long created_at{get;set;}
    public UserId created_by{get;set;}
  }
  public class RmpGetUploadUrlAssetChangesInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public string change_id{get;set;}
  }
  /// <summary>
  /// Requests the changes of one asset, passing last_synced_timestamp with the team, project and
  /// scene ids.
  /// </summary>
  public class RmpLoadAssetChangesInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public long last_synced_timestamp { get; set; }
  }
  public class RmpMixpanelInput
  {
    public string event_name{get;set;}
    public string event_properties{get;set;}
    public string distinct_id{get;set;}
    public string client_id{get;set;}
    public long created_at{get;set;}
    public bool is_lpm{get;set;}
  }
  /// <summary>
  /// One finished part of a multipart upload: its e_tag string and its index, which defaults to 0
  /// when the constructor is called without one.
  /// </summary>
  public class RmpMultipartPartInput
  {
    public string e_tag;
    public int index;
    public RmpMultipartPartInput(string eTag, int index = 0)
    {
      this.e_tag = eTag;
      this.index = index;
    }
  }
  /// <summary>
  /// Upload sizing: the file size in megabytes as a float and the number of parts wanted.
  /// </summary>
  public class RmpMultipartUrlInput
  {
    public float file_size_mb;
    public int part_count;
  }
  public class RmpPresetInput
  {
    public string preset_id{get;set;}
    public TeamId team_id{get;set;}
    /// <summary>
    /// Renamed to user_id in JSON to match the snake_case keys around it.
    /// </summary>
    [JsonProperty("user_id")] public UserId UserId {get;set;}
    public string name{get;set;}
    /// <summary>
    /// StringEnumConverter writes the enum member's name rather than its number, under the key
    /// preset_type.
    /// </summary>
    [JsonProperty("preset_type"), JsonConverter(typeof(StringEnumConverter))] public RmpPresetType PresetType { get; set; }
    public string preset_data { get; set; }
    [JsonProperty("last_modified")] public long last_modified{get;set;}
    [JsonProperty("created_at")] public long created_at{get;set;}
    public UserId created_by{get;set;}
    public bool is_deleted{get;set;}
  }
  public class RmpProjectInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public string name{get;set;}
    public string event_properties{get;set;}
    public bool is_deleted{get;set;}
    public long last_modified{get;set;}
  }
  /// <summary>
  /// Image data as a base64 string. The two independent flags mark it for the scene, the project,
  /// or both.
  /// </summary>
  public class RmpProjectSceneThumbnailInput
  {
    public SceneId scene_id { get; set; }
    public ProjectId project_id { get; set; }
    public TeamId team_id { get; set; }
    public string base64_string { get; set; }
    public bool is_scene_thumb { get; set; }
    public bool is_project_thumb { get; set; }
  }
  public class RmpPromoTileInput
  {
    public TeamId team_id {get;set;}
    /// <summary>
    /// Integer UTC offset sent with the team id.
    /// </summary>
    public int utc_offset {get;set;}

  }
  public class RmpRequestTokenInput
  {
    public string request_id {get; set;}
    // cognito user
    public string access_token { get; set; }
    public string id_token { get; set; }
    public string client_id {get; set;}
    public string username { get; set; }
    public string email { get; set; }
    public string family_name { get; set; }
    public string given_name { get; set; }
  }
  public class RmpSceneInput
  {
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public string name{get;set;}
    public string event_properties{get;set;}
    public bool is_deleted{get;set;}
    public long last_modified{get;set;}
  }
  /// <summary>
  /// Request-side twin of RmpAssetChanges: a list of change inputs with last_synced_timestamp and
  /// an optional URL string.
  /// </summary>
  public class RmpSyncAssetChangesInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public long last_synced_timestamp{get;set;}
    public List<RmpAssetChangeInput> change_list{get;set;}

    public string changes_s3_url {get;set;}
  }
  public class RmpTeamUsersLastSeenInput
  {
    public TeamId team_id{get;set;}
    public UserId user_id{get;set;}
    public string event_properties{get;set;}
  }
  /// <summary>
  /// Texture record identified by texture_id within one asset, carrying an md5 string and the usual
  /// creation and deletion metadata.
  /// </summary>
  public class RmpTextureInput
  {
    public TeamId team_id{get;set;}
    public ProjectId project_id{get;set;}
    public SceneId scene_id{get;set;}
    public AssetId asset_id{get;set;}
    public string texture_id {get;set;}
    public string name {get;set;}
    public string md5 { get; set; }
    public long last_modified { get; set; }
    public UserId created_by { get; set; }
    public long created_at { get; set; }
    public bool is_deleted { get; set; }
  }
  /// <summary>
  /// Requests texture URLs for several texture ids of one asset in one call.
  /// </summary>
  public class RmpTextureUrlInput
  {
    public TeamId team_id { get; set; }
    public AssetId asset_id { get; set; }
    public string[] texture_ids { get; set; }

  }
}
