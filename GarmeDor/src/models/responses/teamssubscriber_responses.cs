/*
 * Internal wrappers for subscription event payloads. Json.NET binds each single property to the
 * JSON key of the same name, and both asset wrappers carry an RmpAsset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarmeDor.models.assets;
using GarmeDor.models.inputs;

namespace GarmeDor.models.responses
{
  internal class OnAssetEventResponse
  {
    public RmpAsset OnAssetEvent {get; set;}
  }
  internal class OnProjectEventResponse
  {
    public RmpProject OnProjectEvent {get; set;}
  }
  internal class OnSceneEventResponse
  {
    public RmpScene OnSceneEvent {get; set;}
  }
  internal class OnSceneAssetEventResponse
  {
    public RmpAsset OnSceneAssetEvent {get; set;}
  }
}
