/*
 * Builds the device mesh once, on first request, by adding two boxes to shared vertex, normal, uv
 * and triangle lists and serializing the result; Lazy's default mode lets only one thread run the
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Components;

namespace EntitiesResources
{
    /// <summary>
    /// Device meshes. The Coil Pro is an unskinned box with a dark body (material 0) and a white
    /// top plate (material 1), its base resting on the origin.
    /// </summary>
    public static class MiscResource
    {
        private static readonly Lazy<byte[]> s_coilPro = new Lazy<byte[]>(() =>
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            ResourceBuilder.AddBox(vertices, normals, uv, triangles, Matrix4x4.Identity,
                new Vector3(0, 0.1055f, 0), new Vector3(0, 0.1055f, 0), 0.211f);
            // Counted after the body box and before the plate is appended, so it marks where the
            // plate's triangles begin.
            int bodyTriangles = triangles.Count / 3;
            ResourceBuilder.AddBox(vertices, normals, uv, triangles, Matrix4x4.Identity,
                new Vector3(0, 0.22f, 0), new Vector3(0, 0.22f, 0), 0.014f);
            // Triangles below bodyTriangles get material 0 and the rest get 1; with 12 body
            // triangles, triangles 0–11 are body and 12 onward are plate.
            var mesh = new MeshComponent
            {
                vertices = vertices.ToArray(),
                normals = normals.ToArray(),
                uv = uv.ToArray(),
                triangles = triangles.ToArray(),
                materialIndices = Enumerable.Range(0, triangles.Count / 3).Select(t => t < bodyTriangles ? 0 : 1).ToArray(),
            };
            return ResourceBuilder.Serialize(mesh);
        });

        /// <summary>
        /// Returns the one cached array, so a caller writing into it changes what later callers
        /// get.
        /// </summary>
        public static byte[] GetCoilProMesh() => s_coilPro.Value;
    }
}
