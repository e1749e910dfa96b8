/*
 * Converts System.Numerics transforms and engine colors into the plain arrays the FBX SDK wrapper
 * takes, and parses strings into format and version enums. Only positions are multiplied by the
 * unit scale.
 */
using EntitiesExporters.Export;
using System;

namespace Entities.Exporters.FBX
{
    using EntityMathematics.Extensions;

    public static class FBXExporterHelper
    {
        /// <summary>
        /// Because exporting is in cm scale.
        /// </summary>
        public const float UNIT_SCALE_FACTOR = 100f;

        /// <summary>
        /// The getter returns the same array each time, so changing an element changes it for every
        /// caller.
        /// </summary>
        public static double[] SCALE_ONE { get; set; } = new double[3]
        {
                1,
                1,
                1
        };

        public static double[] PositionToDouble(System.Numerics.Vector3 position)
        {
            // For example, (1, 0.5, -2) becomes (100, 50, -200).
            System.Numerics.Vector3 a = position * UNIT_SCALE_FACTOR;
            return a.ToDoubleArray();
        }

        public static double[] QRotationToDouble(System.Numerics.Quaternion rotation)
        {
            // Components are in X, Y, Z, W order, with W last.
            return new double[4] { rotation.X, rotation.Y, rotation.Z, rotation.W };
        }

        public static double[] RotationToDouble(System.Numerics.Quaternion rotation)
        {
            var euler = rotation.ToEuler();
            return euler.ToDoubleArray();
        }

        public static double[] ScaleToDouble(System.Numerics.Vector3 scale)
        {
            // Scale has no unit, so it is not multiplied by UNIT_SCALE_FACTOR.
            return scale.ToDoubleArray();
        }

        public static double[] ToDoubleArray(this System.Numerics.Vector3 vector3)
        {
            return new double[3] { vector3.X, vector3.Y, vector3.Z };
        }

        public static float[] ToFbxColor(this EntityTypes.Color.Color color)
        {
            // Alpha is dropped.
            return new float[3] { color.r, color.g, color.b };
        }

        public static EntitiesExporters.FbxSdkWrapper.FBXFileFormat GetFbxFormat(string fbxFormat)
        {
            // Case-sensitive; an unknown name throws ArgumentException.
            return (EntitiesExporters.FbxSdkWrapper.FBXFileFormat)Enum.Parse(typeof(EntitiesExporters.FbxSdkWrapper.FBXFileFormat), fbxFormat);
        }

        public static EntitiesExporters.FbxSdkWrapper.FBXFileVersion GetFbxFileVersion(string fbxFileVersion)
        {
            return (EntitiesExporters.FbxSdkWrapper.FBXFileVersion)Enum.Parse(typeof(EntitiesExporters.FbxSdkWrapper.FBXFileVersion), fbxFileVersion);
        }

        public static ExportFormats GetExportFormat(string exportFormat)
        {
            // Case is ignored here, unlike the two FBX parsers.
            return (ExportFormats)Enum.Parse(typeof(ExportFormats), exportFormat, true);
        }
    }
}
