/*
 * Loads named face regions from two text resources, places them on a deforming mesh, and answers
 * geometric questions about them. ReadFaceRegionsProjectedOnFace builds each region's vertices as
 * barycentric points on mesh triangles. ReadFaceRegionsGeometry then groups those vertices into
 * polygons, so it must run second. Every query takes the current deformed vertex array and
 * rebuilds positions through CalculateTriPoint, so results follow the deformation.
 * GetFaceRegionEdgeCenter also refills the per-polygon caches that IsCollide reads.
 */
using Entities.Abstractions.Helper;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes.Color;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using static EntityTypes.Color.Color;

namespace Entities.Components.Mesh
{
    public class MeshRegionsManager
    {
        /// <summary>
        /// Returns the list position of the region with this name hash, or -1 if there is none;
        /// GetRegionNameHash takes that position.
        /// </summary>
        public int FindRegion(int nameHash) => _faceRegions.FindIndex(e => e.NameHash == nameHash);
        public bool HasFaceRegions() => _faceRegions.Count > 0;
        public int GetRegionsCount() => _faceRegions.Count;

        public int GetRegionNameHash(int index) => _faceRegions[index].NameHash;

        /// <summary>
        /// Outlines every region in its own display color, at the positions given by the deformed
        /// vertices.
        /// </summary>
        public void DrawRegions(Vector3[] deformedVertices)
        {
            for (int i = 0; i < _faceRegions.Count; ++i) DrawRegion(i, deformedVertices);
        }
        private void DrawRegion(int regionIndex, Vector3[] deformedVertices)
        {
            var region = _faceRegions[regionIndex];
            var totalIndicesCount = region.indices.Count;
            var totalPolysCount = totalIndicesCount / region.PolyVertexCount;
            // Indices are grouped by PolyVertexCount, so each outer pass is one polygon. The
            // modulo closes the outline: with 4 corners the edges run 0-1, 1-2, 2-3 and 3-0.
            for (int iterByIndex = 0; iterByIndex < totalIndicesCount; iterByIndex += region.PolyVertexCount)
            {
                for (int iterByPolyVertices = 0; iterByPolyVertices < region.PolyVertexCount; ++iterByPolyVertices)
                {
                    // A region vertex is a barycentric point on a mesh triangle, not a mesh
                    // vertex, so its position is rebuilt from the deformed array on each call.
                    ref var vertA = ref region.vertices[region.indices[iterByIndex + iterByPolyVertices]];
                    CalculateTriPoint(out Vector3 pointA, deformedVertices, vertA.uv, vertA.projTriVertA, vertA.projTriVertB, vertA.projTriVertC);
                    int nextIndex = (iterByPolyVertices + 1) % region.PolyVertexCount;
                    ref var vertB = ref region.vertices[region.indices[iterByIndex + nextIndex]];
                    CalculateTriPoint(out Vector3 pointB, deformedVertices, vertB.uv, vertB.projTriVertA, vertB.projTriVertB, vertB.projTriVertC);
                    EntitiesGizmo.DrawLine("", pointA, pointB, region.DisplayColor);
                }
            }
        }

        /// <summary>
        /// Averages, over the region's vertices, the deformed position of the first corner of each
        /// projection triangle, not the interpolated point. Gives zero for an unknown name or a
        /// region with no vertices.
        /// </summary>
        public Vector3 GetFaceRegionCenter(int nameHash, Vector3[] deformedVertices)
        {
            var faceRegion = _faceRegions.Find(e => e.NameHash == nameHash);
            if (faceRegion == null) return Vector3.Zero;
            int iter = 0;
            Vector3 center = Vector3.Zero;
            foreach (var v in faceRegion.vertices )
            {
                center += deformedVertices[v.projTriVertA];
                ++iter;
            }
            if (iter != 0)
            {
                center /= iter;
            }
            return center;
        }

        /// <summary>
        /// Only edges whose midpoint lies within lookUpThres of X = 0 add their start point to a
        /// bounding box. The result is the box center, with Y taken from the box top when isUpper
        /// is set and the bottom otherwise. With the default 0.01, a midpoint at X = 0.004 counts
        /// and one at X = -0.02 is skipped.
        /// </summary>
        public Vector3 GetFaceRegionEdgeCenter(int nameHash, Vector3[] deformedVertices, float lookUpThres = 0.01f, bool isUpper = true)
        {
            var faceRegion = _faceRegions.Find(e => e.NameHash == nameHash);
            if (faceRegion == null) return Vector3.Zero;
            Vector3 minPoint = Vector3.Zero, maxPoint = Vector3.Zero;
            int totalIndicesCount = faceRegion.indices.Count;
            var totalPolysCount = totalIndicesCount / faceRegion.PolyVertexCount;
            // The caches are cleared and refilled on every call. IsCollide sees the polygons from
            // the latest call made for each region.
            faceRegion.polyCenters.Clear();
            faceRegion.polyNormals.Clear();
            faceRegion.polyPoints.Clear();
            bool hasNormals = faceRegion.polyNormals.Count == 0;
            for (int iterByIndex = 0; iterByIndex < totalIndicesCount; iterByIndex += faceRegion.PolyVertexCount)
            {
                for (int iterByPolyVertices = 0; iterByPolyVertices < faceRegion.PolyVertexCount; ++iterByPolyVertices)
                {
                    ref var vertA = ref faceRegion.vertices[faceRegion.indices[iterByIndex + iterByPolyVertices]];
                    CalculateTriPoint(out Vector3 pointA,deformedVertices, vertA.uv, vertA.projTriVertA, vertA.projTriVertB, vertA.projTriVertC);
                    int nextIndex = (iterByPolyVertices + 1) % faceRegion.PolyVertexCount;
                    ref var vertB = ref faceRegion.vertices[faceRegion.indices[iterByIndex + nextIndex]];
                    CalculateTriPoint(out Vector3 pointB, deformedVertices, vertB.uv, vertB.projTriVertA, vertB.projTriVertB, vertB.projTriVertC);
                    var middlePoint = Vector3.Lerp(pointA, pointB, 0.5f);
                    if (Mathf.Abs(middlePoint.X) > lookUpThres) continue;
                    // A zero-length minPoint stands for no point yet: the first qualifying point
                    // sets both bounds, and later ones widen them per axis.
                    if (minPoint.LengthSquared() > 0)
                    {
                        minPoint = Vector3.Min(pointA, minPoint);
                        maxPoint = Vector3.Max(pointA, maxPoint);
                    }
                    else
                    {
                        minPoint = pointA;
                        maxPoint = pointA;
                    }
                }
                // Each polygon's plane and center come from its first three corners, with 0.3333f
                // averaging the three. Its first four corners are stored for IsCollide to split
                // into triangles.
                if(hasNormals) {
                    ref var vertA = ref faceRegion.vertices[faceRegion.indices[iterByIndex]];
                    CalculateTriPoint(out Vector3 pointA, deformedVertices, vertA.uv, vertA.projTriVertA, vertA.projTriVertB, vertA.projTriVertC);
                    ref var vertB = ref faceRegion.vertices[faceRegion.indices[iterByIndex+1]];
                    CalculateTriPoint(out Vector3 pointB, deformedVertices, vertB.uv, vertB.projTriVertA, vertB.projTriVertB, vertB.projTriVertC);
                    ref var vertC = ref faceRegion.vertices[faceRegion.indices[iterByIndex+2]];
                    CalculateTriPoint(out Vector3 pointC, deformedVertices, vertC.uv, vertC.projTriVertA, vertC.projTriVertB, vertC.projTriVertC);
                    ref var vertD = ref faceRegion.vertices[faceRegion.indices[iterByIndex + 3]];
                    CalculateTriPoint(out Vector3 pointD, deformedVertices, vertD.uv, vertD.projTriVertA, vertD.projTriVertB, vertD.projTriVertC);
                    var plane = Plane.CreateFromVertices(pointA, pointB, pointC);
                    faceRegion.polyNormals.Add(plane);
                    faceRegion.polyCenters.Add((pointA + pointB + pointC) * 0.3333f);
                    faceRegion.polyPoints.Add(new PolyPoints() { points = new Vector3[] { pointA, pointB, pointC, pointD } });
                }
            }
            // With no qualifying edge both bounds stay zero, so the result is Vector3.Zero.
            // Whatever the result, it is also stored as the region's center.
            var center = Vector3.Lerp(minPoint, maxPoint, 0.5f);
            center.Y = isUpper ? maxPoint.Y : minPoint.Y;
            faceRegion.SetCenter(center);
            return center;
        }
        
        /// <summary>
        /// Turns barycentric weights into a position: p = v1 + u(v2 - v1) + v(v3 - v1). With v1 =
        /// (0,0,0), v2 = (1,0,0), v3 = (0,1,0) and uv = (0.25, 0.5), p = (0.25, 0.5, 0).
        /// </summary>
        private void CalculateTriPoint(out Vector3 p, Vector3[] deformedVertices, Vector2 uv, int index1, int index2, int index3)
        {
            var v1 = deformedVertices[index1];
            var v2 = deformedVertices[index2];
            var v3 = deformedVertices[index3];

            p = v1 + uv.X * (v2 - v1) + uv.Y * (v3 - v1);
        }

        /// <summary>
        /// From each cached polygon center of B, two probe points cast rays along +Z against A's
        /// cached polygons; a hit closer than distanceThre counts as a collision. Both regions need
        /// caches from GetFaceRegionEdgeCenter: with empty caches the loops never run and the
        /// result is false.
        /// </summary>
        public bool IsCollide(int nameHashA, int nameHashB, bool debugDraw = false)
        {
            var faceRegionA = _faceRegions.Find(e => e.NameHash == nameHashA);
            var faceRegionB = _faceRegions.Find(e => e.NameHash == nameHashB);
            if (faceRegionB == null || faceRegionA == null) return false;
            var dir = new Vector3(0, 0, 1);
            // The probes sit 0.003 back in Z and 0.002 below and above the center in Y. With the
            // 0.005 limit, a hit counts when A's surface lies between 0.003 behind and 0.002 ahead
            // of B's center along Z.
            var checklineOffset1 = new Vector3(0, -0.002f, -0.003f);
            var checklineOffset2 = new Vector3(0, 0.002f, -0.003f);
            var distanceThre =0.0050f;
            bool hasCollided = false;
            for (int i = 0; i < faceRegionB.polyCenters.Count; ++i)
            {
                // Stops at the first hit; the inner break only ends the loop over A's polygons.
                if (hasCollided) break;
                var polyCenter = faceRegionB.polyCenters[i];
                if (debugDraw)
                {
                    EntitiesGizmo.DrawLine("", polyCenter + checklineOffset1, polyCenter + checklineOffset1 + dir);
                    EntitiesGizmo.DrawLine("", polyCenter + checklineOffset2, polyCenter + checklineOffset2 + dir);
                }
                // polyNormals, polyCenters and polyPoints are filled together, so index j is the
                // same polygon in all three.
                for (int j = 0; j < faceRegionA.polyNormals.Count; ++j)
                {
                    var point = polyCenter + checklineOffset1;
                    // Each polygon is tried as two triangles in both windings (2-1-0 with 0-1-2,
                    // and 3-2-1 with 1-2-3). This is needed because IsPointTriIntersect only hits
                    // one facing.
                    var dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[0]);
                    hasCollided = dist > 0 && dist < distanceThre;
                    if (!hasCollided)
                    {
                        dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[3], faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[1]);
                        hasCollided = dist > 0 && dist < distanceThre;
                    }
                    if (!hasCollided)
                    {
                        dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[0], faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[2]);
                        hasCollided = dist > 0 && dist < distanceThre;
                    }
                    if (!hasCollided)
                    {
                        dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[3]);
                        hasCollided = dist > 0 && dist < distanceThre;
                    }
                    if (!hasCollided)
                    {
                        // The second probe repeats the four tests only when the first found
                        // nothing on this polygon.
                        point = polyCenter + checklineOffset2;
                        dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[0]);
                        hasCollided = dist > 0 && dist < distanceThre;
                        if (!hasCollided)
                        {
                            dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[3], faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[1]);
                            hasCollided = dist > 0 && dist < distanceThre;
                        }
                        if (!hasCollided)
                        {
                            dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[0], faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[2]);
                            hasCollided = dist > 0 && dist < distanceThre;
                        }
                        if (!hasCollided)
                        {
                            dist = IsPointTriIntersect(point, dir, faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[3]);
                            hasCollided = dist > 0 && dist < distanceThre;
                        }
                    }
                    if (hasCollided)
                    {
                        if (debugDraw)
                        {
                            EntitiesGizmo.DrawLine("", faceRegionA.polyCenters[j], faceRegionA.polyCenters[j] + faceRegionA.polyNormals[j].Normal);
                            EntitiesGizmo.DrawSphere("" ,point, 0.001f);
                            EntitiesGizmo.DrawLine("", faceRegionA.polyPoints[j].points[0], faceRegionA.polyPoints[j].points[1]);
                            EntitiesGizmo.DrawLine("", faceRegionA.polyPoints[j].points[1], faceRegionA.polyPoints[j].points[2]);
                            EntitiesGizmo.DrawLine("", faceRegionA.polyPoints[j].points[2], faceRegionA.polyPoints[j].points[3]);
                            EntitiesGizmo.DrawLine("", faceRegionA.polyPoints[j].points[3], faceRegionA.polyPoints[j].points[0]);
                        }
                        break;
                    }
                }
                
            }
            return hasCollided;
        }

        /// <summary>
        /// Ray–triangle test that returns the distance t along dir to the hit, or -1 for a miss. A
        /// det below 1e-4 means the ray is parallel or meets the triangle's other face. u and v are
        /// compared against det before the division. With dir = (0,0,1), as IsCollide passes, t is
        /// a distance in scene units.
        /// </summary>
        private float IsPointTriIntersect(Vector3 p, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
        {
            var ba = b - a;
            var ca = c - a;
            var x1 = Vector3.Cross(dir, ca);
            var det = Vector3.Dot(ba, x1);
            if (det < 1e-4f) return -1;
            var ap= p - a;
            var u = Vector3.Dot(ap, x1);
            if(u<0 || u>det) return -1;
            var x2 = Vector3.Cross(ap, ba);
            var v = Vector3.Dot(dir, x2);
            if(v < 0 || u+v>det) return -1;

            float t = Vector3.Dot(ca, x2);
            var invDet = 1 / det;
            t *= invDet;
            u *= invDet;
            v *= invDet;
            if (u >=0 && v>=0 && u+v<=1 && t>0) return t;
            return -1;
        }

        /// <summary>
        /// Returns the sorted, distinct mesh vertex indices used by any region's projection
        /// triangles, loading both resources first if no region exists. The array is built once and
        /// then returned as the same instance on every later call.
        /// </summary>
        public void GetInvolvedVertexIndicesByRegions(out int[] involvedVertexIndices)
        {
            if (_regionInvolvedVertexIndices == null)
            {
                if (!HasFaceRegions())
                {
                    ReadFaceRegionsProjectedOnFace();
                    ReadFaceRegionsGeometry();
                }

                HashSet<int> projectionTriangleVertices = new HashSet<int>();
                foreach (var region in _faceRegions)
                {
                    foreach (var vertex in region.vertices)
                    {
                        projectionTriangleVertices.Add(vertex.projTriVertA);
                        projectionTriangleVertices.Add(vertex.projTriVertB);
                        projectionTriangleVertices.Add(vertex.projTriVertC);
                    }
                }
                _regionInvolvedVertexIndices = new int[projectionTriangleVertices.Count];
                projectionTriangleVertices.CopyTo(_regionInvolvedVertexIndices);
                Array.Sort(_regionInvolvedVertexIndices);
            }

            involvedVertexIndices = _regionInvolvedVertexIndices;
        }
        /// <summary>
        /// Rebuilds the region list from the projection resource, skipping the first line. Each
        /// later line is one region vertex: name in column 0, barycentric weights in 2 and 3, face
        /// and triangle ids in 4 and 5, and the triangle's mesh vertex indices in 6 to 8. Column 1
        /// is not read. Decimals are parsed with the invariant culture.
        /// </summary>
        public void ReadFaceRegionsProjectedOnFace()
        {
            _faceRegions.Clear();
            var faceRegionLines = EntitiesResources.FaceRegionsResource.ReadResourceInLines("Resources.face_regions_proj.txt");
            if (faceRegionLines.Length == 0) return;
            string prevRegionName = string.Empty;
            FaceRegion lastFaceRegion = null;
            Dictionary<string, List<FaceRegionVertex>> proj_regionVertices = new Dictionary<string, List<FaceRegionVertex>>();
            for (int i = 1; i < faceRegionLines.Length; ++i)
            {
                var faceRegionData = faceRegionLines[i].Split(' ');
                var regionName = faceRegionData[0];
                // The lookup runs only when the name changes; a name seen earlier is found again
                // by hash, so its later lines still join that region.
                if (string.IsNullOrEmpty(prevRegionName) || regionName != prevRegionName)
                {
                    prevRegionName = regionName;
                    lastFaceRegion = _faceRegions.Find(e => e.NameHash == regionName.GetHashCode());
                }
                if (lastFaceRegion == null)
                {
                    lastFaceRegion = new FaceRegion(regionName.GetHashCode(), GetFaceRegionColor(regionName));
                    _faceRegions.Add(lastFaceRegion);
                    proj_regionVertices[regionName] = new List<FaceRegionVertex>();
                }
                proj_regionVertices[regionName].Add(new FaceRegionVertex()
                {
                    uv = new Vector2(float.Parse(faceRegionData[2], CultureInfo.InvariantCulture.NumberFormat), float.Parse(faceRegionData[3], CultureInfo.InvariantCulture.NumberFormat)),
                    projFaceId = int.Parse(faceRegionData[4]),
                    projTriId = int.Parse(faceRegionData[5]),
                    projTriVertA = int.Parse(faceRegionData[6]),
                    projTriVertB = int.Parse(faceRegionData[7]),
                    projTriVertC = int.Parse(faceRegionData[8]),
                    liveTriIndex = -1,
                });
            }

            // Vertices are gathered in per-name lists while reading and become each region's array
            // at the end.
            foreach (var pair in proj_regionVertices)
            {
                lastFaceRegion = _faceRegions.Find(e => e.NameHash == pair.Key.GetHashCode());
                lastFaceRegion.vertices = pair.Value.ToArray();
            }

        }

        /// <summary>
        /// Upper lids are red, lower lids blue, teeth yellow, lips green, and any other name white;
        /// left and right share a color.
        /// </summary>
        private Color GetFaceRegionColor(string regionName)
        {
            int hash = regionName.GetHashCode();
            if (hash == REGION_UPPER_LID_LEFT_NAME || hash == REGION_UPPER_LID_RIGHT_NAME) return red;
            else if (hash == REGION_LOWER_LID_LEFT_NAME || hash == REGION_LOWER_LID_RIGHT_NAME) return blue;
            else if (hash == REGION_UPPER_TEETH_NAME || hash == REGION_LOWER_TEETH_NAME) return yellow;
            else if (hash == REGION_UPPER_LIP_NAME || hash == REGION_LOWER_LIP_NAME) return green;
            return white;
        }

        /// <summary>
        /// Adds polygons only to regions already loaded by ReadFaceRegionsProjectedOnFace, skipping
        /// the first line and lines naming an unknown region. Column 2 holds the corner count n,
        /// and columns 3 to 2 + n hold indices into the region's vertex array. A count of 4
        /// followed by 10 11 12 13 adds that quad.
        /// </summary>
        public void ReadFaceRegionsGeometry()
        {
            var faceRegionLines = EntitiesResources.FaceRegionsResource.ReadResourceInLines("Resources.face_regions.txt");
            int iter = 1;
            while (iter < faceRegionLines.Length)
            {
                var faceRegionData = faceRegionLines[iter].Split(' ');
                var regionName = faceRegionData[0];
                var faceRegion = _faceRegions.Find(e => e.NameHash == regionName.GetHashCode());
                if (faceRegion == null)
                {
                    ++iter;
                    continue;
                }
                var polyVerticesCount = int.Parse(faceRegionData[2]);
                // The count from the latest line overwrites PolyVertexCount, so a region's
                // polygons are all read with one size. Indices are appended to what the region
                // already holds.
                faceRegion.PolyVertexCount = polyVerticesCount;
                for (int i = 0; i < polyVerticesCount; ++i)
                {
                    faceRegion.indices.Add(int.Parse(faceRegionData[3 + i]));
                }
                ++iter;
            }
        }

        [IgnoreMember]
        readonly List<FaceRegion> _faceRegions = new List<FaceRegion>();

        [IgnoreMember]
        private int[] _regionInvolvedVertexIndices = null;

        /// <summary>
        /// vertices are a region's barycentric points on the mesh, and indices group them into
        /// polygons of PolyVertexCount corners (3 until the geometry file sets it). The three poly
        /// lists are per-polygon caches.
        /// </summary>
        private class FaceRegion
        {
            public int NameHash { get; private set; }
            public Color DisplayColor { get; private set; }
            public int PolyVertexCount { get; set; } = 3;
            public FaceRegionVertex[] vertices; // matched projected
            public List<int> indices = new List<int>();
            public Vector3 center { get; private set; }
            public List<Vector3> polyCenters = new List<Vector3>();
            public List<Plane> polyNormals = new List<Plane>();
            public List<PolyPoints> polyPoints = new List<PolyPoints>();

            public FaceRegion(int nameHash, Color displayColor)
            {
                this.NameHash = nameHash;
                this.DisplayColor = displayColor;
            }
            public void SetCenter(Vector3 center)
            {
                this.center = center;
            }
        }

        /// <summary>
        /// A point given by weights uv on the mesh triangle whose vertex indices are projTriVertA,
        /// projTriVertB and projTriVertC.
        /// </summary>
        private struct FaceRegionVertex
        {
            public Vector2 uv;
            public int projFaceId;
            public int projTriId;
            public int projTriVertA;
            public int projTriVertB;
            public int projTriVertC;
            public int liveTriIndex;
        }

        private struct PolyPoints
        {
            public Vector3[] points;
        }

        /// <summary>
        /// Hashes of the region names as read from the resources; GetFaceRegionColor compares
        /// against them, and the hash-based queries accept them.
        /// </summary>
        public static int REGION_UPPER_LID_LEFT_NAME = "regionUpperLidLeft".GetHashCode();
        public static int REGION_LOWER_LID_LEFT_NAME = "regionLowerLidLeft".GetHashCode();
        public static int REGION_UPPER_LID_RIGHT_NAME = "regionUpperLidRight".GetHashCode();
        public static int REGION_LOWER_LID_RIGHT_NAME = "regionLowerLidRight".GetHashCode();
        public static int REGION_UPPER_LIP_NAME = "regionUpperLip".GetHashCode();
        public static int REGION_LOWER_LIP_NAME = "regionLowerLip".GetHashCode();
        public static int REGION_UPPER_TEETH_NAME = "regionUpperTeeth".GetHashCode();
        public static int REGION_LOWER_TEETH_NAME = "regionLowerTeeth".GetHashCode();

    }
}
