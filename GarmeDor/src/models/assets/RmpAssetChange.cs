/*
 * Records one change to an asset: the property path and optional Index, the data, the author, and
 * client and server timestamps. Index uses the JSON key "index".
 */
using System;
using Newtonsoft.Json;

using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.assets
{
  public class RmpAssetChange
  {
    public SceneId scene_id { get; set; }
    public AssetId asset_id { get; set; }
    public string id { get; set; }
    public long client_ts { get; set; }
    public long server_ts { get; set; }
    public UserId created_by { get; set; }
    public string property_path { get; set; }
    public string property_data { get; set; }
    [JsonProperty("index")] public int? Index { get; set; }
  }
}
