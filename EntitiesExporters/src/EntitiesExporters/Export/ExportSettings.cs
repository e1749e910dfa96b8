/*
 * Declares the option enums for an export: file format, root node naming, skeleton naming set,
 * pose, preset and target. Members of three of them carry an ExportOption attribute with a display
 * label and a flag. Some members are aliases that share another member's value.
 */
using EntitiesExporters.Importers;

namespace EntitiesExporters.Export
{
    /// <summary>
    /// ExportOption gives the display label and a flag for each member.
    /// </summary>
    public enum ExportFormats
    {
        [ExportOption("FBX", false)]        FBX,
        [ExportOption("BVH", true)]         BVH,
        [ExportOption("GLTF", true)]        GLTF
    }

    public enum ExportRootNodeNaming
    {
        [ExportOption("Actor name", false)]        ACTOR_NAME,
        [ExportOption("Root", false)]              ROOT,
        /// <summary>
        /// Shares the value 0 with ACTOR_NAME, so the two compare equal at runtime. It repeats the
        /// same attribute so a lookup through either name gives the same label.
        /// </summary>
        [ExportOption("Actor name", false)]        CHARACTER_NAME = ACTOR_NAME
    }
    
    public enum ExportSkeletonNamingSet
    {
                              Default,
                              HumanIK,
                              Mixamo,
                              UE,
                              Biped
    }

    public enum ExportSkeletonPose
    {
                                  Embedded,
                                  TPose,
                                  StraightPose,
                                  APoseUE4,
                                  APoseUE5,
                                  RelaxTPose
    }

    /// <summary>
    /// The Custom member is the only preset whose flag is true.
    /// </summary>
    public enum ExportSkeletonPreset
    {
        [ExportOption("Default", false)]    Default,
        [ExportOption("HumanIK", false)]    HumanIK,
        [ExportOption("Mixamo", false)]     Mixamo,
        [ExportOption("Unreal Engine 4", false)]  UE4,
        [ExportOption("Unreal Engine 5", false)]  UE5,
        [ExportOption("Biped", false)]      Biped,
        [ExportOption("Custom", true)]      Custom,
        /// <summary>
        /// NotSelected equals Default (0), which is also the value a default-initialized field of
        /// this type holds. Use_Preset_From_Mocap_Source likewise equals Custom and keeps its true
        /// flag.
        /// </summary>
        [ExportOption("Default", false)]    NotSelected = Default,
        [ExportOption("Custom", true)]      Use_Preset_From_Mocap_Source = Custom
    }
    public enum ExportSkeletonTarget
    {
                              Newton,
                              Stickton3Spines,
                              Stickton4Spines,
                              MannequinUE4,
                              MannyUE5
    }
}
