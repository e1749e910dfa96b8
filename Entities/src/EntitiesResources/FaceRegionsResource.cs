using System;
using System.Collections.Generic;

namespace EntitiesResources
{
    /// <summary>
    /// The face regions (eye lids, lips, teeth) on the stock actor's head mesh, as the text lines
    /// MeshRegionsManager reads: a header line, then one line per region entry.
    /// "Resources.face_regions_proj.txt": name, 0, u, v, face id, triangle id and the triangle's
    /// three vertex indices. "Resources.face_regions.txt": name, 0, the polygon's vertex count and
    /// its vertex indices. Every region lies on the front face of the head box.
    /// </summary>
    public static class FaceRegionsResource
    {
        private static readonly string[] s_regions =
        {
            "regionUpperLidLeft", "regionLowerLidLeft", "regionUpperLidRight", "regionLowerLidRight",
            "regionUpperLip", "regionLowerLip", "regionUpperTeeth", "regionLowerTeeth"
        };

        /// <summary>
        /// The head mesh holds the neck box (24 vertices, 12 triangles) and then the head box; its
        /// front (+Z) face is the head box's fifth face.
        /// </summary>
        private const int FRONT_FIRST_VERTEX = 24 + 16;
        private const int FRONT_FIRST_TRIANGLE = 12 + 8;

        /// <summary>
        /// The lines of the named resource; an unknown name gives no lines.
        /// </summary>
        public static string[] ReadResourceInLines(string resourceName)
        {
            var lines = new List<string> { "name id data" };
            int v = FRONT_FIRST_VERTEX;
            for (int i = 0; i < s_regions.Length; i++)
            {
                switch (resourceName)
                {
                    case "Resources.face_regions_proj.txt":
                        // Spread over the face: left/right in u, top to bottom in v.
                        float u = i % 2 == 0 ? 0.3f : 0.7f;
                        float vv = 0.8f - (i / 2) * 0.2f;
                        lines.Add(FormattableString.Invariant($"{s_regions[i]} 0 {u} {vv} 0 {FRONT_FIRST_TRIANGLE} {v} {v + 1} {v + 2}"));
                        break;
                    case "Resources.face_regions.txt":
                        lines.Add($"{s_regions[i]} 0 4 {v} {v + 1} {v + 2} {v + 3}");
                        break;
                    default:
                        return Array.Empty<string>();
                }
            }
            return lines.ToArray();
        }
    }
}
