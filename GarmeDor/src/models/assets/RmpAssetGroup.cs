/*
 * Models a named group of assets in a scene. It is identified by the string group_id, which the
 * base ID reads and writes directly without parsing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Entities;

using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.assets
{
  public class RmpAssetGroup : RmpSceneAssetBase
  {
    public string group_id { get; set; }
    public List<AssetId> asset_ids { get; set; }

    public List<RmpAsset> assets { get; set; }

    public long localLastModified { get; set; }

    public override string ID
    {
      get { return group_id; }
      set { group_id = value; }
    }

    /// <summary>
    /// Copies only the shared metadata. group_id, asset_ids, assets and localLastModified keep
    /// their current values.
    /// </summary>
    public void UpdateFrom(RmpAssetGroup other)
    {
      last_modified = other.last_modified;
      this.name = other.name;
      this.created_at = other.created_at;
      this.created_by = other.created_by;
      this.is_deleted = other.is_deleted;
    }
  }
}
