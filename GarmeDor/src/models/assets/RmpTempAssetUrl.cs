/*
 * Temporary asset URL keyed by temp_id. The multipart details are public fields, which Json.NET
 * serializes as well.
 */
using Newtonsoft.Json;

namespace GarmeDor.models.assets
{
  public class RmpTempAssetUrl
  {
    public string temp_id {get; set;}
    public string temp_asset_url { get; set; }
    public string multipart_key;
    public string multipart_upload_id;
    public string[] multipart_urls;
  }
}
