using Entities;
using Entities.Helper;

namespace EntitiesExporters.Importers;

public class ImportOptions
{
    /// <summary>
    /// Import mesh data
    /// </summary>
    public bool ImportMesh { get; set; } = true;
    /// <summary>
    /// Import animations
    /// </summary>
    public bool ImportAnimations { get; set; } = true;
    /// <summary>
    /// Import materials
    /// </summary>
    public bool ImportMaterials { get; set; } = true;
    /// <summary>
    /// Use first frame of the animations as reference poses
    /// </summary>
    public bool UseFirstFrameAsReferencePose { get; set; } = false;
    /// <summary>
    /// Replace the name of the root of the hierarchy with another different name
    /// </summary>
    public bool   OverrideRootName  { get; set; } = false;
    /// <summary>
    /// Used only when OverrideRootName is true.
    /// </summary>
    public string CustomRootName    { get; set; } = "";
    public string Filename          { get; set; } = "";
    /// <summary>
    /// When UseCustomRange is true, CustomRange is the intended clip range.
    /// </summary>
    public bool   UseCustomRange    { get; set; } = false;
    /// <summary>
    /// Enables the hemisphere check that flips rotation keys, which avoids long-way interpolation
    /// between consecutive keys.
    /// </summary>
    public bool   UseQuaternionJumpCheck { get; set; } = true;
    public bool   RescaleToMeters   { get; set; } = true;
    public TimeRangeLong CustomRange { get; set; }
    public bool   Verbose           { get; set; } = false;
}
