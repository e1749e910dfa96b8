/*
 * Groups the change records of one asset in one scene, together with a server timestamp and a URL
 * string returned alongside them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.assets
{
  public class RmpAssetChanges
  {
    public SceneId scene_id { get; set; }
    public AssetId asset_id { get; set; }
    public long last_server_ts { get; set; }
    public List<RmpAssetChange> change_list { get; set; }

    public string changes_s3_url { get; set; }
  }
}
