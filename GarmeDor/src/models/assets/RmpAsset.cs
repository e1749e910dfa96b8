/*
 * Models a stored asset record and converts its type, subtype and clip subtype strings to and from
 * enums. Each conversion has one static dictionary. The string-to-enum methods look a key up, the
 * enum-to-string methods scan the same table in reverse, and the JsonIgnore properties run the
 * lookup on every read, so only the raw strings are serialized. The copy constructor sets the
 * identity fields and then reuses UpdateFrom for the rest. A static logger, assigned by every
 * constructor call, carries the warnings that the static lookups write.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Serilog;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;

using GarmeDor.models.ValueObjects;
using GarmeDorUtil;

namespace GarmeDor.models.assets
{
  public class RmpAsset : RmpSceneAssetBase
  {
    /// <summary>
    /// Shared by all instances and the static methods, and assigned only through _logger in the
    /// constructor.
    /// </summary>
    static ILogger s_logger;

    [JsonConverter(typeof(TimestampConverter))] public long file_last_modified { get; set; }
    public int thumb_size_jpg { get; set; }
    public int thumb_size_png { get; set; }
    public int thumb_size_entities { get; set; }
    public int fbx_size { get; set; }
    public string asset_type { get; set; }
    public string asset_subtype { get; set; }
    public List<RmpTeamTag> team_tags { get; set; }
    public string take_metadata { get; set; }
    public string clip_subtype { get; set; }
    public FolderId folder_id { get; set; }
    public string folder_path { get; set; }
    public string temp_id { get; set; }
    public long localLastModified { get; set; }

    /// <summary>
    /// Starts at -1. Neither the copy constructor nor UpdateFrom assigns it, so a copy also starts
    /// at -1.
    /// </summary>
    public long server_sync_ts { get; set; } = -1;

    ILogger _logger
    {
      get => s_logger;
      set => s_logger = value;
    }

    /// <summary>
    /// The base ID is the string form of asset_id. Setting it parses the string with
    /// AssetId.FromString and replaces asset_id.
    /// </summary>
    public override string ID
    {
      get { return asset_id.Value; }
      set { asset_id = AssetId.FromString(value); }
    }
    public RmpAsset()
    {
      this._logger = Log.ForContext<RmpAsset>();
    }

    /// <summary>
    /// Copies identity first, then the mutable fields through UpdateFrom, then project_id.
    /// team_tags, localLastModified and server_sync_ts are not copied.
    /// </summary>
    public RmpAsset(RmpAsset other)
      : this()
    {
      this.name = other.name;
      this.created_by = other.created_by;
      this.is_deleted = other.is_deleted;
      this.team_id = other.team_id;
      this.scene_id = other.scene_id;
      this.asset_id = other.asset_id;

      UpdateFrom(other);
      this.project_id = other.project_id;
    }

    /// <summary>
    /// Refreshes the mutable metadata in place. asset_id, team_id, scene_id, project_id,
    /// created_by, team_tags, localLastModified and server_sync_ts keep their current values.
    /// </summary>
    public void UpdateFrom(RmpAsset rmpAsset)
    {
      last_modified = rmpAsset.last_modified;
      this.name = rmpAsset.name;
      this.file_last_modified = rmpAsset.file_last_modified;
      this.created_at = rmpAsset.created_at;
      this.thumb_size_jpg = rmpAsset.thumb_size_jpg;
      this.thumb_size_png = rmpAsset.thumb_size_png;
      this.thumb_size_entities = rmpAsset.thumb_size_entities;
      this.fbx_size = rmpAsset.fbx_size;
      this.asset_type = rmpAsset.asset_type;
      this.asset_subtype = rmpAsset.asset_subtype;
      this.take_metadata = rmpAsset.take_metadata;
      this.clip_subtype = rmpAsset.clip_subtype;
      this.folder_id = rmpAsset.folder_id;
      this.folder_path = rmpAsset.folder_path;
      this.is_deleted = rmpAsset.is_deleted;
      this.temp_id = rmpAsset.temp_id;
    }

    /// <summary>
    /// Recomputed from the string on each read. An unknown asset_type therefore reads as Actor here
    /// while the raw string is kept.
    /// </summary>
    [JsonIgnore] public RmpAssetType AssetType => GetRmpAssetTypeEnum(this.asset_type);
    [JsonIgnore] public RmpAssetSubType AssetSubType => GetRmpAssetSubType(this.asset_subtype);
    [JsonIgnore] public RmpClipSubType ClipSubType => GetRmpClipSubType(this.clip_subtype);


    /// <summary>
    /// Keys are uppercase and matched case-sensitively. RmpCreateAsset writes the same strings, so
    /// both must change together.
    /// </summary>
    public static readonly Dictionary<string, RmpAssetType> assetTypesDictionary =
      new Dictionary<string, RmpAssetType>()
      {
        {"ACTION", RmpAssetType.Action},
        {"ACTOR", RmpAssetType.Actor},
        {"ANIMATION", RmpAssetType.Animation},
        {"CAMERA", RmpAssetType.Camera},
        {"CHARACTER", RmpAssetType.Character},
        {"IMPORTED_CHARACTER", RmpAssetType.Imported_Character},
        {"ENVIRONMENT", RmpAssetType.Environment},
        {"LIGHT", RmpAssetType.Light},
        {"PROP", RmpAssetType.Prop},
        {"RECORDING", RmpAssetType.Recording},
        {"TAKE", RmpAssetType.Take},
        {"LIVE_INPUT", RmpAssetType.Live_Input},
        {"FOLDER", RmpAssetType.Folder},
        {"CLIP_GROUP", RmpAssetType.ClipGroup}
      };

    public static readonly Dictionary<string, RmpAssetSubType> assetSubTypesDictionary =
      new Dictionary<string, RmpAssetSubType>()
      {
        {"BIPED", RmpAssetSubType.Biped},
        {"HUMANOID", RmpAssetSubType.Humanoid}
      };

    public static readonly Dictionary<string, RmpClipSubType> clipSubTypesDictionary =
      new Dictionary<string, RmpClipSubType>()
      {
        {"MOTION_CLIP", RmpClipSubType.Motion_Clip},
        {"LIVE_ACTOR_CLIP", RmpClipSubType.Live_Actor_Clip},
        {"ACTOR_CLIP", RmpClipSubType.Actor_Clip},
        {"CHARACTER_CLIP", RmpClipSubType.Character_Clip}
      };

    /// <summary>
    /// Most scene object types map to Entity, Recording and Take map to BaseClip, Action maps to
    /// BaseLiveAction and ClipGroup maps to ClipGroup. Environment and Folder throw
    /// NotImplementedException, and an unlisted value throws a plain Exception.
    /// </summary>
    public static Type GetReflectedMessagePackType(RmpAssetType AssetType)
    {
      switch (AssetType)
      {
        case RmpAssetType.Actor:
        case RmpAssetType.Animation:
        case RmpAssetType.Camera:
        case RmpAssetType.Character:
        case RmpAssetType.Imported_Character:
        case RmpAssetType.Prop:
        case RmpAssetType.Light:
        case RmpAssetType.Live_Input:
          return typeof(Entity);

        case RmpAssetType.Recording:
        case RmpAssetType.Take:
          return typeof(BaseClip);
        case RmpAssetType.Action:
          return typeof(BaseLiveAction);

        case RmpAssetType.ClipGroup:
          return typeof(ClipGroup);

        case RmpAssetType.Environment:
        case RmpAssetType.Folder:
          throw new NotImplementedException($"AssetType:{AssetType}");
        default:
          throw new Exception($"Not recognized {AssetType}");
      }
    }

    /// <summary>
    /// Unknown strings fall back to Actor with a warning. For example, "SOUND" gives Actor, and so
    /// does "take" because case matters. A null string makes ContainsKey throw.
    /// </summary>
    public static RmpAssetType GetRmpAssetTypeEnum(string assetType)
    {
      if (!assetTypesDictionary.ContainsKey(assetType))
      {
        s_logger.Warning("Could not find case for assetType:" + assetType + ". Defaulting to Actor.");
        return RmpAssetType.Actor;
      }

      return assetTypesDictionary[assetType];
    }

    /// <summary>
    /// A value missing from the table yields "ACTOR", so an unknown string such as "SOUND"
    /// round-trips to "ACTOR".
    /// </summary>
    public static string GetRmpAssetTypeString(RmpAssetType assetType)
    {
      foreach (var keyvalue in assetTypesDictionary)
      {
        if (keyvalue.Value == assetType) return keyvalue.Key;
      }
      return "ACTOR";
    }

    /// <summary>
    /// Null or empty returns Undefined without logging. Any other unlisted string, such as "Biped",
    /// returns Undefined with a warning.
    /// </summary>
    public static RmpAssetSubType GetRmpAssetSubType(string assetSubType)
    {
      if (string.IsNullOrEmpty(assetSubType))
      {
        return RmpAssetSubType.Undefined;
      }

      if (!assetSubTypesDictionary.ContainsKey(assetSubType))
      {
        s_logger.Warning("Could not find case for assetSubType:" + assetSubType + ".");
        return RmpAssetSubType.Undefined;
      }
      return assetSubTypesDictionary[assetSubType];
    }

    /// <summary>
    /// Returns null for Undefined or any value absent from the table. A null asset_subtype reads
    /// back as Undefined.
    /// </summary>
    public static string GetRmpSubAssetTypeString(RmpAssetSubType assetType)
    {
      foreach (var keyvalue in assetSubTypesDictionary)
      {
        if (keyvalue.Value == assetType) return keyvalue.Key;
      }
      return null;
    }

    /// <summary>
    /// Same rules as the subtype lookup. Null or empty gives Undefined silently, and an unlisted
    /// string gives Undefined with a warning.
    /// </summary>
    public static RmpClipSubType GetRmpClipSubType(string clipSubType)
    {
      if (string.IsNullOrEmpty(clipSubType))
      {
        return RmpClipSubType.Undefined;
      }

      if (!clipSubTypesDictionary.ContainsKey(clipSubType))
      {
        s_logger.Warning("Could not find case for clipSubType:" + clipSubType + ".");
        return RmpClipSubType.Undefined;
      }

      return clipSubTypesDictionary[clipSubType];
    }

    /// <summary>
    /// Null for Undefined or any unlisted value, which an empty clip_subtype mirrors when read
    /// back.
    /// </summary>
    public static string GetRmpClipSubTypeString(RmpClipSubType clipSubType)
    {
      foreach (var keyvalue in clipSubTypesDictionary)
      {
        if (keyvalue.Value == clipSubType) return keyvalue.Key;
      }
      return null;
    }
  }

}
