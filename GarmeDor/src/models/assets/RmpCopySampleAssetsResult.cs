/*
 * Result of copying sample assets: the destination project and scene, plus the sample scene that
 * was copied.
 */
using Newtonsoft.Json;
using Entities;

using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.assets
{
  public class RmpCopySampleAssetsResult
  {
    public RmpProject destination_project { get; set; }
    public RmpScene destination_scene { get; set; }
    public RmpScene sample_scene_to_copy { get; set; }
  }
}
