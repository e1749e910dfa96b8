// Stand-in for the native FBX SDK binding: the enums the exporter and the runtime pass to it.
// Values follow the FBX SDK's own numbering.
using System.ComponentModel;

namespace EntitiesExporters.FbxSdkWrapper
{
    public enum FBXFileFormat
    {
        [Description("Binary")] Binary = 0,
        [Description("ASCII")] Ascii = 1
    }

    /// <summary>
    /// Ordered oldest to newest, so versions compare by age. The name is written into the file.
    /// </summary>
    public enum FBXFileVersion
    {
        FBX201100,
        FBX201600,
        FBX_2020
    }

    public enum FBXMappingMode
    {
        eByControlPoint = 1,
        eByPolygonVertex = 2
    }

    public enum FBXReferenceMode
    {
        eDirect = 0
    }

    public enum FBXEuler
    {
        XYZ = 0
    }

    public enum FbxLayerElement_EMappingMode
    {
        eNone = 0,
        eByControlPoint = 1,
        eByPolygonVertex = 2,
        eByPolygon = 3,
        eByEdge = 4,
        eAllSame = 5
    }

    public enum FbxLayerElement_EReferenceMode
    {
        eDirect = 0,
        eIndexToDirect = 2
    }

    public enum FbxSkeleton_EType
    {
        eRoot = 0,
        eLimb = 1,
        eLimbNode = 2,
        eEffector = 3
    }

    public enum FbxNode_EShadingMode
    {
        eTextureShading = 4
    }

    public enum FbxTexture_ETextureUse
    {
        eStandard = 0
    }

    public enum FbxTexture_EMappingType
    {
        eUV = 6
    }

    public enum FbxFileTexture_EMaterialUse
    {
        eModelMaterial = 0
    }
}
