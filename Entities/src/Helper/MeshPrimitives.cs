/*
 * Fills a MeshComponent with procedural geometry, replacing its vertices, triangles, normals and
 * uv arrays. Cylinder stacks rings of vertices along Z from 0 to height, stitches neighbouring
 * rings into quads, and fans the first and last rings to two centre vertices appended at the end.
 * Box writes eight shared corners and twelve triangles over six faces, with one normal and one UV
 * per corner.
 */
using System;
using System.Numerics;
using Entities.Components;
using EntityMathematics.Extensions;

namespace Entities.Helper
{
    public static class MeshPrimitives
    {
        public static void Cylinder(this MeshComponent m, float height, float radius, int Hsegments, int Rsegments, float uvRelation = 1f)
        {
            // The extra ring vertex repeats the first one at 360 degrees, so U runs from 1 to 0
            // without wrapping. An input of 8 gives 9 vertices per ring, 45 degrees apart. Because
            // the count is raised first, the clamp below means at least 3 requested segments.
            Rsegments++;
            if (Hsegments < 2) Hsegments = 2;
            if (Rsegments < 4) Rsegments = 4;
            // The two extra slots at the end hold the top and bottom cap centres, at numOfVertices
            // - 2 and numOfVertices - 1.
            var numOfVertices = Hsegments * Rsegments + 2;
            var v = 0;
            // Height divided by circumference, so V repeats as often as the side is tall relative
            // to its wrap. Only the sign of uvRelation is used.
            var uvScale = uvRelation > 0 ? (height / MathF.PI / radius / 2) : 1;
            var vertices = new Vector3[numOfVertices];
            var normals = new Vector3[numOfVertices];
            var tangent = new Vector4[numOfVertices];
            var uv = new Vector2[numOfVertices];
            // Side quads are written at v * 6, so the slots for the first ring and for the first
            // vertex of every ring stay 0 and form degenerate triangles. Cap triangles start past
            // the side block.
            var tris = new int[numOfVertices * 6 + Rsegments * 6];
            var normalsArray = new Vector3[Rsegments];
            var tangentsArray = new Vector3[Rsegments];

            for (int i = 0; i < Rsegments; i++)
            {
                var q = NumericsExtension.AngleAxis(360f / (Rsegments - 1) * i, Vector3.UnitZ);
                normalsArray[i] = q.MultiplyWithVector(-Vector3.UnitY);
                tangentsArray[i] = q.MultiplyWithVector(-Vector3.UnitX);

            }
            // Make Cylinder vertices
            for (int h = 0; h < Hsegments; h++)
            {
                var height_xy = new Vector3(0, 0, height / (Hsegments - 1) * h);
                for (int i = 0; i < Rsegments; i++)
                {
                    // Vertices
                    vertices[v] = height_xy + normalsArray[i] * radius;
                    normals[v] = normalsArray[i];
                    tangent[v] = new Vector4(tangentsArray[i].X, tangentsArray[i].Y, tangentsArray[i].Z, -1);
                    var x = (1f / (Rsegments - 1) * i);
                    var y = (1f / (Hsegments - 1) * h);
                    // U falls from 1 to 0 around the ring, and V rises from -uvScale on the bottom
                    // ring to 0 on the top ring.
                    uv[v] = new Vector2(1 - x, y * uvScale - uvScale);

                    // TRIS
                    if (h > 0 && i > 0)
                    {
                        // This quad joins the current vertex, its left neighbour, and the same two
                        // positions one ring lower (index minus Rsegments).
                        tris[v * 6 + 0] = v;
                        tris[v * 6 + 1] = v - 1;
                        tris[v * 6 + 2] = v - Rsegments - 1;
                        tris[v * 6 + 3] = v - Rsegments - 1;
                        tris[v * 6 + 4] = v - Rsegments;
                        tris[v * 6 + 5] = v;
                    }
                    v++;
                }
            }

            // TOP and BOTTOM
            vertices[v] = new Vector3(0, 0, height);
            normals[v] = Vector3.UnitY;
            tangent[v] = tangent[v - 1];
            uv[v] = new Vector2(.5f, 1.0f / (Hsegments - 1) * uvScale);
            vertices[v + 1] = new Vector3(0, 0, 0);
            normals[v + 1] = -Vector3.UnitY;
            tangent[v + 1] = tangent[0];
            uv[v + 1] = new Vector2(.5f, -uvScale - 1f / (Hsegments - 1) * uvScale);

            // The top fan joins consecutive vertices of the last ring (v - Rsegments to v - 1) to
            // the top centre. The bottom fan joins the first ring (0 to Rsegments - 1) to the
            // bottom centre. i starts at 1 so that each pair i - 1, i exists.
            for (int i = 1; i < Rsegments; i++)
            {
                tris[v * 6 + i * 6 + 0] = v - i - 1;
                tris[v * 6 + i * 6 + 1] = v - i;
                tris[v * 6 + i * 6 + 2] = numOfVertices - 2;

                tris[v * 6 + i * 6 + 3] = i;
                tris[v * 6 + i * 6 + 4] = i - 1;
                tris[v * 6 + i * 6 + 5] = numOfVertices - 1;
            }

            m.vertices = vertices;
            m.triangles = tris;
            m.normals = normals;
            m.uv = uv;

        }
        /// <summary>
        /// Eight shared corner vertices mean each corner has one normal and one UV. The uv and
        /// normal arrays hold one entry per corner, in vertex order.
        /// </summary>
        public static void Box(this MeshComponent mesh, float width, float height, float depth)
        {
            float halfWidth = width / 2.0f;
            float halfHeight = height / 2.0f;
            float halfDepth = depth / 2.0f;

            mesh.vertices = new Vector3[]
            {
                new Vector3(-halfWidth, -halfHeight, -halfDepth),     // Bottom-left
                new Vector3(halfWidth, -halfHeight, -halfDepth),      // Bottom-right
                new Vector3(halfWidth,  halfHeight, -halfDepth),      // Top-right
                new Vector3(-halfWidth,  halfHeight, -halfDepth),      // Top-left
                new Vector3(-halfWidth,  halfHeight, halfDepth),      // Top-left
                new Vector3(halfWidth,  halfHeight,  halfDepth),      // Top-right
                new Vector3(halfWidth, -halfHeight,  halfDepth),      // Bottom-right
                new Vector3(-halfWidth, -halfHeight,  halfDepth),      // Bottom-left

            };

            mesh.triangles = new int[]
            {
                    0,  2, 1,   0, 3, 2,
                    2,  3, 4,   2, 4, 5,
                    1,  2, 5,   1, 5, 6,
                    0,  7, 4,   0, 4, 3,
                    5,  4, 7,   5, 7, 6,
                    0,  6, 7,   0, 1, 6
            };

            Vector3 top = new Vector3(0f, 1f, 0f);
            Vector3 bottom = new Vector3(0f, -1f, 0f);
            Vector3 front = new Vector3(0f, 0f, 1f);
            Vector3 back = new Vector3(0f, 0f, -1f);
            Vector3 left = new Vector3(1f, 0f, 0f);
            Vector3 right = new Vector3(-1f, 0f, 0f);

            Vector2 zeroZero = new Vector2(0f, 0f);
            Vector2 one = new Vector2(1f, 0f);
            Vector2 two = new Vector2(0f, 1f);
            Vector2 three = new Vector2(1f, 1f);

            // Front corners reuse the back corners' UVs at the same X and Y. For example, vertex 3
            // and vertex 4 are both (0, 1).
            mesh.uv = new Vector2[]
            {
                zeroZero, one, three, two, // back corners
                two, three, one, zeroZero, // front corners
            };

            // Each normal is the normalized sum of three axis directions matching the corner's
            // signs. That makes every component about ±0.577, pointing diagonally outward. Here
            // left is +X and right is -X.
            mesh.normals = new Vector3[]
            {
                Vector3.Normalize(bottom + back + right),  // Bottom-left
                Vector3.Normalize(bottom + back + left),   // Bottom-right
                Vector3.Normalize(top + back + left),      // Top-right
                Vector3.Normalize(top + back + right),     // Top-left
                Vector3.Normalize(top + front + right),    // Top-left
                Vector3.Normalize(top + front + left),     // Top-right
                Vector3.Normalize(bottom + front + left),  // Bottom-right
                Vector3.Normalize(bottom + front + right), // Bottom-left
            };
        }
    }
}
