/*
 * Internal wrappers for mutation results. Each holds one result object under a property whose name
 * is the JSON key it is read from, so renaming a property breaks binding.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarmeDor.models.assets;
using GarmeDor.models.inputs;

namespace GarmeDor.models.responses
{
  internal class UpdateTeamPresetResponse
  {
    public RmpPreset UpdateTeamPreset {get; set;}
  }
  internal class UpdateTextureResponse
  {
    public RmpTexture UpdateTexture {get; set;}
  }
  internal class UploadSceneOrProjectThumbnailResponse
  {
    public RmpProjectSceneThumbnail UploadSceneOrProjectThumbnail {get; set;}
  }
  internal class UploadUserAvatarResponse
  {
    public RmpUserAvatar UploadUserAvatar {get; set;}
  }
}
