using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// What a check of an FBX file found: its size, meshes, polygons and texture files.
    /// </summary>
    public class FbxFileProperties
    {
        public string FilePath { get; internal set; }
        public long FileSizeBytes { get; internal set; }
        public int MeshCount { get; internal set; }
        public int PolygonCount { get; internal set; }
        public IReadOnlyList<string> TextureFiles { get; internal set; } = Array.Empty<string>();
    }

    public class FbxValidatorResult
    {
        public bool IsValid { get; internal set; }

        /// <summary>
        /// Why the file is not valid; null when it is.
        /// </summary>
        public string ErrorMessage { get; internal set; }

        public FbxFileProperties FileProperties { get; internal set; }
    }

    /// <summary>
    /// Checks that a file exists and loads as an FBX scene before a full import, and collects its
    /// mesh, polygon and texture counts on the way.
    /// </summary>
    public static class FbxValidator
    {
        public static FbxValidatorResult Validate(string filePath, CancellationToken cancellationToken)
        {
            var properties = new FbxFileProperties { FilePath = filePath };
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return new FbxValidatorResult { IsValid = false, ErrorMessage = $"File not found: {filePath}", FileProperties = properties };
            }
            properties.FileSizeBytes = new FileInfo(filePath).Length;

            IntPtr scene = FbxImporter.GetSceneFromFile(filePath);
            if (scene == IntPtr.Zero)
            {
                return new FbxValidatorResult { IsValid = false, ErrorMessage = "The file could not be read as an FBX scene", FileProperties = properties };
            }

            try
            {
                FbxImporter.SceneNodesPolygonIterator(scene, (node, polygons) =>
                {
                    properties.MeshCount++;
                    properties.PolygonCount += polygons;
                }, cancellationToken);

                var textureFiles = new List<string>();
                FbxImporter.SceneNodesTextureIterator(scene, (node, fileName) => textureFiles.Add(fileName), cancellationToken);
                properties.TextureFiles = textureFiles;
            }
            finally
            {
                FbxSdkWrapper.NativeMethods.ExposeScene_Destroy(scene);
            }

            return new FbxValidatorResult { IsValid = true, FileProperties = properties };
        }
    }
}
