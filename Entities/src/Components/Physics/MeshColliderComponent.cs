/*
 * Collider built from a copied triangle mesh. Vertices and triangle indices are copied from a mesh
 * component, optionally rebaked from the source entity's transform into this collider's, and a
 * local bounding box is kept alongside them. Ray tests map the ray into local space, use the
 * bounds as a coarse reject and then test triangles one by one, while bounds and the lowest point
 * are mapped to world space through the entity transform. A unique edge list is derived from the
 * triangles on demand for wireframe gizmos and cached until the triangles change.
 */
using System;
using Entities.Pipeline.Passes;
using System.Numerics;
using MessagePack;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.Persistence;
using Entities.Physics;
using EntityMathematics.Extensions;
using System.Collections.Generic;

namespace Entities.Components.Physics
{
    public class MeshColliderComponent : BaseColliderComponent
    {
        /// <summary>
        /// Vertices, triangles and bounds are serialized. lines caches the unique edges as two
        /// vertex indices per edge and is rebuilt by RecalculateLines whenever it is null.
        /// </summary>
        [Key("triangles")] private int[] _triangles;
        [Key("vertices")] private Vector3[] _vertices;
        [Key("bounds")] private Bounds bounds;
        [IgnoreMember] private int[] lines;

        #region Runtime
        [IgnoreMember] public override string FriendlyName => "Mesh Collider";
        [IgnoreMember]
        public int[] triangles
        {
            get => _triangles;
            set
			{
                _triangles = value;
                // Edges are built from indices alone, so new triangles invalidate the cached edge
                // list.
                lines = null;
			}
        }
        
        [IgnoreMember]
        public Vector3[] vertices
        {
            get => _vertices;
            set
			{
                // Replacing vertices leaves both the bounds and the edge cache untouched.
                _vertices = value;
			}
        }
		#endregion

		[ExposedMethod]
        private void CopyMeshComponent()
        {
            // Editor-exposed entry point that copies from the mesh component on this same entity.
            // The transform bake is skipped inside TransformVerticies because source and target
            // transforms are equal, and nothing happens if there is no mesh component.
            FromMeshComponent(entity.GetComponent<MeshComponent>(), true);
        }
        private void CopyMeshComponent(MeshComponent meshcomponent, bool recalculatebounds)
        {
            if (meshcomponent != null)
            {
                colliderLayer = 2;
                // Cloning arrays of value types gives independent copies, so later edits to the
                // collider never touch the source mesh; the edge cache is cleared because the
                // indices have changed.
                _vertices = (Vector3[])meshcomponent.vertices.Clone();
                _triangles = (int[])meshcomponent.triangles.Clone();
                lines = null;
                if(recalculatebounds)
                    RecalculateBounds();
            }
        }
        public void FromMeshComponent(MeshComponent meshComponent, bool translatePosition = true)
        {
            if (meshComponent == null)
                return;
            colliderLayer = 2;
            // Bounds are skipped during the copy and computed once below, after any transform
            // bake, so they match the final vertex positions.
            CopyMeshComponent(meshComponent, false);
            if(translatePosition)
                TransformVerticies(meshComponent.entity.transform, transform);
            RecalculateBounds();
        }

        private void TransformVerticies(TransformComponent from, TransformComponent to)
        {
            if(from != to && from != null && to != null)
            {
                // The product of the inverted target matrix and the source matrix is applied to
                // each vertex in place. If the target matrix is not invertible, or the transforms
                // are equal or null, the vertices stay as they were.
                if (Matrix4x4.Invert(to.localToWorldMatrix, out Matrix4x4 invertMatrix))
                {
                    Matrix4x4 res = invertMatrix * from.localToWorldMatrix;

                    for (int i = 0; i < _vertices.Length; i++)
                    {
                        _vertices[i] = res.MultiplyPoint(_vertices[i]);
                    }
                }
            }
        }

        public void TranslateVerticies(Vector3 translation)
        {
            // Translation and rotation both edit vertices in place, and neither recomputes the
            // bounds.
            for (int i = 0; i < _vertices.Length; i++)
            {
                _vertices[i] = translation + _vertices[i];
            }
        }
        public void RotateVerticies(Quaternion rotation)
        {
            for (int i = 0; i < _vertices.Length; i++)
            {
                _vertices[i] = rotation.MultiplyWithVector(_vertices[i]);
            }
        }

        private void RecalculateBounds()
        {
            // With no vertices the previous bounds are kept. Otherwise the bounds start as a point
            // at the first vertex and grow to enclose every vertex.
            if (_vertices.Length == 0) return;

            Bounds temp = new Bounds(_vertices[0]);
            for (int i = 0; i < _vertices.Length; i++)
            {
                temp.Encapsulate(_vertices[i]);
            }

            bounds = temp;
        }

        private struct Line
        {
            public int a, b;

            public Line(int A, int B)
            {
                // Endpoints are stored with the smaller index first, so edge 5-3 and edge 3-5
                // compare equal under the default struct equality that List.Contains uses.
                if (A < B)
                {
                    a = A;
                    b = B;
                }
                else
                {
                    a = B;
                    b = A;
                }
            }
        }

        private void RecalculateLines()
        {
            List<Line> tempUniqueLines = new List<Line>();

            // Expects the index count to be a multiple of three. Example: triangles {0,1,2, 2,1,3}
            // give edges 0-1, 1-2, 0-2, 1-3 and 2-3, since 2-1 repeats 1-2, for a lines array of
            // 10 indices. Contains scans the whole list, so the cost grows with the square of the
            // edge count.
            for (int i = 0; i < _triangles.Length; i += 3)
            {
                Line ln1 = new Line(_triangles[i], _triangles[i + 1]);
                Line ln2 = new Line(_triangles[i + 1], _triangles[i + 2]);
                Line ln3 = new Line(_triangles[i + 2], _triangles[i]);

                if (!tempUniqueLines.Contains(ln1))
                    tempUniqueLines.Add(ln1);
                if (!tempUniqueLines.Contains(ln2))
                    tempUniqueLines.Add(ln2);
                if (!tempUniqueLines.Contains(ln3))
                    tempUniqueLines.Add(ln3);
            }

            lines = new int[tempUniqueLines.Count * 2];
            for (int i = 0; i < tempUniqueLines.Count; i++)
            {
                lines[i * 2] = tempUniqueLines[i].a;
                lines[i * 2 + 1] = tempUniqueLines[i].b;
            }
        }

        public override Bounds GetAABB()
        {
            // The local bounds centre is moved to world space and its extents are scaled by the
            // lossy scale, then the result is passed through AABBRotation with the world rotation.
            Bounds aabb = new Bounds(entity.transform.TransformPoint(bounds.Center), entity.transform.lossyScale.Scale(bounds.Extents));
            return aabb.AABBRotation(entity.transform.rotation);
        }

        public override Vector3 LowestPoint()
        {
            if (_vertices.Length == 0)
                return entity.transform.position;

            float lowestPoint = float.MaxValue;
            int lowestVertex = 0;
            Quaternion rot = entity.transform.rotation;
            for (int i = 0; i < _vertices.Length; i++)
            {
                // Vertices are compared by height after rotation only. Translation and a uniform
                // positive scale do not change which vertex is lowest, and the chosen vertex is
                // then fully transformed to world space.
                Vector3 rotatedVertex = rot.MultiplyWithVector(_vertices[i]);
                if (rotatedVertex.Y < lowestPoint)
                {
                    lowestPoint = rotatedVertex.Y;
                    lowestVertex = i;
                }
            }

            return entity.transform.TransformPoint(_vertices[lowestVertex]);
        }
        public override bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray)
        {
            Vector3 localSpaceOrigin = transform.InverseTransformPoint(ray.position);
            Vector3 localSpaceDir = transform.InverseTransformDirection(ray.direction);
            Ray localSpaceRay = new Ray(localSpaceOrigin, localSpaceDir);
            // Coarse check: only test triangles when the ray passes near the local bounds.
            Vector3 temp = localSpaceRay.ProjectPointOnRay(bounds.Center) - bounds.Center;
            // The coarse check passes when the point ProjectPointOnRay gives for the bounds centre
            // lies closer to that centre than the length of the bounds extents.
            if (temp.Magnitude() < bounds.Extents.Magnitude())
            {
                // Returns on the first triangle, in index order, that reports a positive hit. Its
                // normal comes from the triangle's winding, (b-a)×(c-a), mapped to world space,
                // and the distance is remeasured in world space.
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    distance = this.RayIntersectTriangle(localSpaceRay, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
                    if (distance > 0)
                    {
                        intersectPoint = transform.TransformPoint(localSpaceRay.GetPoint(distance));
                        Vector3 cross = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]);
                        intersectNormal = transform.TransformDirection(Vector3.Normalize(cross));
                        distance = Vector3.Distance(ray.position, intersectPoint);
                        return true;
                    }
                }
            }
            // A miss reports a zero point, an upward normal and a NaN distance.
            intersectPoint = Vector3.Zero;
            intersectNormal = Vector3.UnitY;
            distance = float.NaN;
            return false;
        }

        private float RayIntersectTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 u = b - a;
            Vector3 v = c - a;

            Vector3 dXv = Vector3.Cross(ray.direction, v);
            float uDotDXv = Vector3.Dot(u, dXv);
            // A scaled determinant below 0.0001 rejects rays parallel to the triangle and rays
            // striking its back, so a hit can only come from the side its (b-a)×(c-a) normal
            // faces.
            if (uDotDXv < 0.0001f) return -1;

            Vector3 s = ray.position - a;
            float u0 = Vector3.Dot(s, dXv);
            if (u0 < 0 || u0 > uDotDXv) return -1;

            Vector3 sXu = Vector3.Cross(s, u);
            float v0 = Vector3.Dot(ray.direction, sXu);
            if (v0 < 0 || u0 + v0 > uDotDXv) return -1;

            // val is the ray parameter of the hit. E.g. triangle (0,0,0),(1,0,0),(0,1,0) with a
            // ray from (0.25,0.25,1) along (0,0,-1) gives a determinant of 1, u0 0.25, v0 0.25 and
            // val 1, a hit at (0.25,0.25,0).
            float val = Vector3.Dot(v, sXu);
            float reflect = 1 / uDotDXv;
            val *= reflect;
            u0 *= reflect;
            v0 *= reflect;
            if (u0 >= 0 && v0 >= 0 && u0 + v0 <= 1 && val > 0) //ray length done for shortcut
                return val;
            return -1;
        }

        public override void OnGizmoDraw(bool selected)
        {
            if (!selected) return;

            Matrix4x4 matrix = entity.transform.localToWorldMatrix;
            DrawWireMesh(matrix, new Color(0, 0.8f, 0.8f, 1));
            
            Vector3 lowestPoint = LowestPoint();
            // Marks the lowest point with a short blue upward ray.
            EntitiesGizmo.DrawRay("lowestpoint", lowestPoint, Vector3.UnitY * 0.01F, new Color(0, 0, 1));
        }

        public void DrawWireMesh(Matrix4x4 matrix, Color color)
        {
            // The edge cache is built on the first draw, and each gizmo name is made unique per
            // edge from the entity name and the index.
            if (lines == null)
                RecalculateLines();

            for (int i = 0; i < lines.Length; i += 2)
            {
                EntitiesGizmo.DrawLine($"{entity.name}meshcollider{i}", matrix.MultiplyPoint3x4(_vertices[lines[i]]), matrix.MultiplyPoint3x4(_vertices[lines[i + 1]]), color);
            }
        }

        public void DrawWireMesh(Vector3 translation, Quaternion rotation, Color color)
        {
            if (lines == null)
                RecalculateLines();

            for (int i = 0; i < lines.Length; i += 2)
            {
                // This overload applies rotation and then translation with no scale, and passes an
                // empty name for every edge.
                EntitiesGizmo.DrawLine("", rotation.MultiplyWithVector(_vertices[lines[i]]) + translation, rotation.MultiplyWithVector(_vertices[lines[i + 1]]) + translation, color);
            }
        }
    }
}
