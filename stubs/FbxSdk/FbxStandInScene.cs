// Stand-in for the native FBX SDK: the in-memory scene kept behind the handles. A scene is written
// to and read from a JSON file of this stand-in's own format, not a real FBX file. Lengths are in
// centimetres and the axis system is Y up, left-handed; rotations are kept as quaternions
// (x, y, z, w) and shown as XYZ Euler degrees where the FBX SDK shows Euler angles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EntitiesExporters.FbxSdkWrapper
{
    internal class FbxStandInScene
    {
        public const string FormatName = "FbxSdk stand-in scene";
        public const ulong RootNodeId = 0;

        public string Format = FormatName;
        public string FileVersion;
        public int FileFormat;
        public double FrameRate;
        public List<FbxStandInNode> Nodes = new List<FbxStandInNode>();
        public List<FbxStandInMaterial> Materials = new List<FbxStandInMaterial>();
        public List<FbxStandInPose> Poses = new List<FbxStandInPose>();
        public List<FbxStandInStack> Stacks = new List<FbxStandInStack>();

        [JsonIgnore] public bool Valid = true;
        [JsonIgnore] public bool RedirectStdHandles;
        [JsonIgnore] public readonly StringBuilder Output = new StringBuilder();
        [JsonIgnore] public readonly StringBuilder Errors = new StringBuilder();
        [JsonIgnore] private Dictionary<ulong, FbxStandInNode> _nodesById;

        public static FbxStandInScene CreateEmpty(bool redirectStdHandles)
        {
            var scene = new FbxStandInScene { RedirectStdHandles = redirectStdHandles };
            scene.Nodes.Add(new FbxStandInNode { Id = RootNodeId, Name = "RootNode" });
            return scene;
        }

        public void Log(string message)
        {
            if (RedirectStdHandles) Output.AppendLine(message);
            else Console.Out.WriteLine(message);
        }

        public void Fail(string message)
        {
            Valid = false;
            if (RedirectStdHandles) Errors.AppendLine(message);
            else Console.Error.WriteLine(message);
        }

        [JsonIgnore] public FbxStandInNode Root => Nodes[0];

        public FbxStandInNode FindNode(ulong id)
        {
            if (_nodesById == null) _nodesById = Nodes.ToDictionary(n => n.Id);
            return _nodesById.TryGetValue(id, out var node) ? node : null;
        }

        public FbxStandInNode AddNode(ulong parentId, string name, int nodeType)
        {
            FbxStandInNode parent = FindNode(parentId) ?? Root;
            var node = new FbxStandInNode { Id = Nodes.Max(n => n.Id) + 1, Name = name, ParentId = parent.Id, NodeType = nodeType };
            Nodes.Add(node);
            parent.Children.Add(node.Id);
            _nodesById = null;
            return node;
        }

        /// <summary>
        /// Takes the node and everything below it out of the hierarchy.
        /// </summary>
        public void RemoveNode(ulong id)
        {
            FbxStandInNode node = FindNode(id);
            if (node == null || node == Root) return;
            FindNode(node.ParentId)?.Children.Remove(id);
            var removed = new HashSet<ulong>();
            var pending = new Stack<ulong>(new[] { id });
            while (pending.Count > 0)
            {
                ulong current = pending.Pop();
                removed.Add(current);
                foreach (ulong child in FindNode(current)?.Children ?? new List<ulong>()) pending.Push(child);
            }
            Nodes.RemoveAll(n => removed.Contains(n.Id));
            _nodesById = null;
        }

        public FbxStandInNode ParentOf(FbxStandInNode node) => node == Root ? null : FindNode(node.ParentId);

        /// <summary>
        /// Global transform from the nodes' static values, in System.Numerics row-vector form.
        /// </summary>
        public Matrix4x4 GlobalMatrix(FbxStandInNode node)
        {
            Matrix4x4 global = node.EvaluateLocal(null);
            for (FbxStandInNode parent = ParentOf(node); parent != null; parent = ParentOf(parent))
                global *= parent.EvaluateLocal(null);
            return global;
        }

        public void Write(string filePath, bool omitAnimation, bool omitShapes, bool omitMaterials, bool embedMedia)
        {
            JObject file = JObject.FromObject(this);
            foreach (JObject node in file["Nodes"])
            {
                if (omitAnimation) { node["Keys"] = new JArray(); node["BlendCurves"] = new JArray(); }
                if (omitShapes && node["Mesh"] is JObject mesh) mesh["BlendShapes"] = new JArray();
                if (omitMaterials) node["MaterialIndices"] = new JArray();
            }
            if (omitMaterials) file["Materials"] = new JArray();
            // Textures are embedded here whatever FileFormat holds. The FBX SDK embeds media only
            // in binary files.
            if (embedMedia)
            {
                foreach (JObject texture in file.SelectTokens("Materials[*].Properties[*].Textures[*]"))
                {
                    string textureFile = (string)texture["FileName"];
                    if (File.Exists(textureFile)) texture["EmbeddedContent"] = Convert.ToBase64String(File.ReadAllBytes(textureFile));
                }
            }
            File.WriteAllText(filePath, file.ToString(Formatting.None));
        }

        /// <summary>
        /// Reads a file this stand-in wrote. Embedded textures are unpacked next to the file into
        /// a folder named after it with the .fbm extension, as the FBX SDK does.
        /// </summary>
        public static FbxStandInScene Read(string text, string filePath, bool redirectStdHandles)
        {
            FbxStandInScene scene = null;
            string reason = "it does not hold a stand-in scene";
            try
            {
                scene = JsonConvert.DeserializeObject<FbxStandInScene>(text);
            }
            catch (JsonException e)
            {
                reason = e.Message;
            }
            if (scene == null || scene.Format != FormatName || scene.Nodes.Count == 0 || scene.Nodes[0].Id != RootNodeId)
            {
                FbxStandInScene invalid = CreateEmpty(redirectStdHandles);
                invalid.Fail($"'{filePath}' cannot be read by the FBX SDK stand-in: {reason}");
                return invalid;
            }
            scene.RedirectStdHandles = redirectStdHandles;
            foreach (FbxStandInTexture texture in scene.Materials.SelectMany(m => m.Properties).SelectMany(p => p.Textures))
            {
                if (texture.EmbeddedContent == null || filePath == null) continue;
                string folder = Path.ChangeExtension(Path.GetFullPath(filePath), ".fbm");
                string target = Path.Combine(folder, Path.GetFileName(texture.FileName));
                if (!File.Exists(target))
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(target, Convert.FromBase64String(texture.EmbeddedContent));
                }
                texture.FileName = target;
            }
            scene.Log($"Loaded '{filePath}': {scene.Nodes.Count} nodes, version {scene.FileVersion}, {scene.FrameRate} fps.");
            return scene;
        }
    }

    internal class FbxStandInNode
    {
        public ulong Id;
        public string Name;
        public ulong ParentId;
        public List<ulong> Children = new List<ulong>();
        public int NodeType;
        public int ShadingMode;
        public double[] Translation = { 0, 0, 0 };
        public double[] Rotation = { 0, 0, 0, 1 };
        public double[] Scaling = { 1, 1, 1 };
        public FbxStandInPivot SourcePivot = new FbxStandInPivot();
        public FbxStandInPivot DestinationPivot = new FbxStandInPivot();
        public int? SkeletonType;
        public double SkeletonSize = 100.0;
        public double SkeletonLength = 1.0;
        public FbxStandInMesh Mesh;
        public List<int> MaterialIndices = new List<int>();
        /// <summary>Keys of the first layer of the first animation stack, sorted by time.</summary>
        public List<FbxStandInKey> Keys = new List<FbxStandInKey>();
        public List<FbxStandInBlendCurve> BlendCurves = new List<FbxStandInBlendCurve>();

        [JsonIgnore] public readonly Dictionary<int, FbxStandInCurve> CurveCache = new Dictionary<int, FbxStandInCurve>();

        public FbxStandInPivot Pivot(int pivotSet) => pivotSet == 1 ? DestinationPivot : SourcePivot;

        /// <summary>
        /// Stores a key at its time, replacing a key already at that time.
        /// </summary>
        public void PutKey(FbxStandInKey key)
        {
            int index = FirstKeyAfter(key.TimeMs) - 1;
            // Each key carries all three channels, so a key at a time already keyed replaces that
            // key's translation, rotation and scaling together, dropping channels the new key
            // leaves null. The FBX SDK keeps a separate curve per channel component, so keying one
            // channel there leaves the other channels' keys at that time in place.
            if (index >= 0 && Keys[index].TimeMs == key.TimeMs) Keys[index] = key;
            else Keys.Insert(index + 1, key);
            CurveCache.Clear();
        }

        /// <summary>
        /// Index of the first key later than the time (binary search over the sorted keys).
        /// </summary>
        private int FirstKeyAfter(double timeMs)
        {
            int low = 0, high = Keys.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (Keys[middle].TimeMs <= timeMs) low = middle + 1;
                else high = middle;
            }
            return low;
        }

        /// <summary>
        /// Local transform at a time in milliseconds (null: the static values), with the source
        /// pivot's pre- and post-rotation when rotation is active.
        /// </summary>
        public Matrix4x4 EvaluateLocal(double? timeMs)
        {
            Vector3 t = FbxStandInMath.ToVector3(Translation);
            Quaternion r = FbxStandInMath.ToQuaternion(Rotation);
            Vector3 s = FbxStandInMath.ToVector3(Scaling);
            if (timeMs.HasValue)
            {
                // Key times are handed out in whole milliseconds, so a time within half a
                // millisecond of a key is taken as that key's time.
                int next = FirstKeyAfter(timeMs.Value + 0.5);
                if (next > 0 && Math.Abs(Keys[next - 1].TimeMs - timeMs.Value) <= 0.5) timeMs = Keys[next - 1].TimeMs;
                t = Sample(k => k.T, timeMs.Value, t, (a, b, f) => FbxStandInMath.ToVector3(a) * (1 - f) + FbxStandInMath.ToVector3(b) * f, FbxStandInMath.ToVector3);
                r = Sample(k => k.R, timeMs.Value, r, (a, b, f) => Quaternion.Slerp(FbxStandInMath.ToQuaternion(a), FbxStandInMath.ToQuaternion(b), f), FbxStandInMath.ToQuaternion);
                s = Sample(k => k.S, timeMs.Value, s, (a, b, f) => FbxStandInMath.ToVector3(a) * (1 - f) + FbxStandInMath.ToVector3(b) * f, FbxStandInMath.ToVector3);
            }
            if (SourcePivot.RotationActive)
            {
                // FBX applies the rotation first, then the pre-rotation: Rpre * R * Rpost^-1.
                r = FbxStandInMath.ToQuaternion(SourcePivot.PreRotation) * r * Quaternion.Inverse(FbxStandInMath.ToQuaternion(SourcePivot.PostRotation));
            }
            // Only scaling, the rotation with its pre- and post-rotation, and translation enter
            // this matrix, and RotationOrder is not read. The FBX SDK's local transform also
            // applies the rotation offset, rotation pivot, scaling offset and scaling pivot, and
            // it evaluates rotation in the node's rotation order.
            return Matrix4x4.CreateScale(s) * Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(r)) * Matrix4x4.CreateTranslation(t);
        }

        private T Sample<T>(Func<FbxStandInKey, double[]> channel, double timeMs, T fallback, Func<double[], double[], float, T> lerp, Func<double[], T> single)
        {
            FbxStandInKey before = null, after = null;
            int firstAfter = FirstKeyAfter(timeMs);
            for (int i = firstAfter - 1; i >= 0 && before == null; i--) if (channel(Keys[i]) != null) before = Keys[i];
            for (int i = firstAfter; i < Keys.Count && after == null; i++) if (channel(Keys[i]) != null) after = Keys[i];
            if (before == null) return after == null ? fallback : single(channel(after));
            // Constant keys (interpolation 1) hold their value until the next key.
            if (after == null || before.Interpolation == FbxStandInKey.Constant) return single(channel(before));
            // Every key other than Constant is interpolated linearly here, with slerp for
            // rotations. The FBX SDK evaluates cubic keys from their tangents and interpolates
            // rotation per Euler component.
            return lerp(channel(before), channel(after), (float)((timeMs - before.TimeMs) / (after.TimeMs - before.TimeMs)));
        }

        /// <summary>
        /// The curve of one channel (0 translation, 1 rotation as XYZ Euler degrees, 2 scaling)
        /// and one component, or null when no key sets that channel.
        /// </summary>
        public FbxStandInCurve GetCurve(int channel, int component)
        {
            int cacheKey = channel * 3 + component;
            if (CurveCache.TryGetValue(cacheKey, out var cached)) return cached;
            var curve = new FbxStandInCurve();
            Vector3 previousEuler = Vector3.Zero;
            foreach (FbxStandInKey key in Keys)
            {
                double[] values = channel == 0 ? key.T : channel == 1 ? key.R : key.S;
                if (values == null) continue;
                double value = values[component];
                if (channel == 1)
                {
                    // The angles are always XYZ, whatever the pivot's RotationOrder. FBX rotation
                    // curves hold the angles in the node's rotation order.
                    Vector3 euler = FbxStandInMath.Unwrap(FbxStandInMath.ToEulerXYZ(FbxStandInMath.ToQuaternion(values)), previousEuler, curve.Keys.Count > 0);
                    previousEuler = euler;
                    value = component == 0 ? euler.X : component == 1 ? euler.Y : euler.Z;
                }
                curve.Keys.Add(new FbxStandInCurveKey { TimeMs = key.TimeMs, Value = (float)value, Interpolation = (sbyte)key.Interpolation });
            }
            if (curve.Keys.Count == 0) curve = null;
            CurveCache[cacheKey] = curve;
            return curve;
        }
    }

    internal class FbxStandInPivot
    {
        public bool RotationActive;
        public int RotationOrder;
        public double[] PreRotation = { 0, 0, 0, 1 };
        public double[] PostRotation = { 0, 0, 0, 1 };
        /// <summary>Geometric translation, rotation (Euler degrees) and scaling.</summary>
        public double[] Geometric = { 0, 0, 0, 0, 0, 0, 1, 1, 1 };
        /// <summary>Rotation offset, rotation pivot and scaling, as the importer reads them.</summary>
        public double[] PivotTransform = { 0, 0, 0, 0, 0, 0, 1, 1, 1 };

        public FbxStandInPivot Copy() => (FbxStandInPivot)MemberwiseClone();
    }

    internal class FbxStandInKey
    {
        public const int Constant = 1;

        public double TimeMs;
        public double[] T;
        public double[] R;
        public double[] S;
        public int Interpolation;
    }

    internal class FbxStandInBlendCurve
    {
        public int BlendShapeIndex;
        public string Channel;
        public List<double[]> Keys = new List<double[]>();
    }

    internal class FbxStandInCurve
    {
        public readonly List<FbxStandInCurveKey> Keys = new List<FbxStandInCurveKey>();
    }

    internal class FbxStandInCurveKey
    {
        public double TimeMs;
        public float Value;
        public sbyte Interpolation;
    }

    internal class FbxStandInMesh
    {
        /// <summary>x, y, z per control point.</summary>
        public double[] ControlPoints = Array.Empty<double>();
        /// <summary>Three control point indices per polygon; the stand-in keeps triangles only.</summary>
        public int[] Triangles = Array.Empty<int>();
        public List<FbxStandInLayer> Layers = new List<FbxStandInLayer>();
        public List<FbxStandInElement> UvSets = new List<FbxStandInElement>();
        public FbxStandInElement Smoothing;
        public FbxStandInSkin Skin;
        public List<FbxStandInBlendShape> BlendShapes = new List<FbxStandInBlendShape>();

        [JsonIgnore] public int ControlPointCount => ControlPoints.Length / 3;
        [JsonIgnore] public int PolygonCount => Triangles.Length / 3;

        public FbxStandInLayer Layer(int index)
        {
            while (Layers.Count <= index) Layers.Add(new FbxStandInLayer());
            return Layers[index];
        }

        [JsonIgnore] public FbxStandInElement Normals => Layers.Count > 0 ? Layers[0].Normals : null;

        /// <summary>
        /// Area-weighted normals per control point, from the triangles.
        /// </summary>
        public void GenerateNormals()
        {
            var normals = new Vector3[ControlPointCount];
            for (int p = 0; p < PolygonCount; p++)
            {
                Vector3 a = Point(Triangles[p * 3]), b = Point(Triangles[p * 3 + 1]), c = Point(Triangles[p * 3 + 2]);
                Vector3 n = Vector3.Cross(b - a, c - a);
                for (int v = 0; v < 3; v++) normals[Triangles[p * 3 + v]] += n;
            }
            // Normals are always mapped by control point and always replace layer 0's normals.
            // FbxMesh::GenerateNormals maps by polygon vertex unless asked to map by control
            // point, and it keeps existing normals unless asked to overwrite them.
            var element = new FbxStandInElement { Mapping = (int)FbxLayerElement_EMappingMode.eByControlPoint, Stride = 4 };
            foreach (Vector3 n in normals)
            {
                Vector3 unit = n == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(n);
                element.Direct.AddRange(new double[] { unit.X, unit.Y, unit.Z, 0 });
            }
            Layer(0).Normals = element;
        }

        /// <summary>
        /// Polygons that share a control point fall in the same smoothing group.
        /// </summary>
        public void GenerateSmoothingGroups()
        {
            var group = new int[PolygonCount];
            var groupOfPoint = new Dictionary<int, int>();
            int next = 1;
            for (int p = 0; p < PolygonCount; p++)
            {
                int found = 0;
                for (int v = 0; v < 3 && found == 0; v++) groupOfPoint.TryGetValue(Triangles[p * 3 + v], out found);
                group[p] = found != 0 ? found : next++;
                for (int v = 0; v < 3; v++) groupOfPoint[Triangles[p * 3 + v]] = group[p];
            }
            Smoothing = new FbxStandInElement { Mapping = (int)FbxLayerElement_EMappingMode.eByPolygon, Stride = 1 };
            Smoothing.Index.AddRange(group);
        }

        private Vector3 Point(int i) => new Vector3((float)ControlPoints[i * 3], (float)ControlPoints[i * 3 + 1], (float)ControlPoints[i * 3 + 2]);
    }

    internal class FbxStandInLayer
    {
        public FbxStandInElement Normals;
        public FbxStandInElement Materials;
        public FbxStandInElement Colors;
    }

    /// <summary>
    /// A layer element: mapping and reference mode, direct values (Stride numbers each) and the
    /// index array.
    /// </summary>
    internal class FbxStandInElement
    {
        public string Name;
        public int Mapping;
        public int Reference;
        public int Stride;
        public List<double> Direct = new List<double>();
        public List<int> Index = new List<int>();

        [JsonIgnore] public int DirectCount => Stride == 0 ? 0 : Direct.Count / Stride;

        public void CopyDirect(int index, double[] buffer)
        {
            if (index < 0 || index >= DirectCount) return;
            for (int i = 0; i < Math.Min(Stride, buffer.Length); i++) buffer[i] = Direct[index * Stride + i];
        }

        public void CopyDirect(int index, float[] buffer)
        {
            if (index < 0 || index >= DirectCount) return;
            for (int i = 0; i < Math.Min(Stride, buffer.Length); i++) buffer[i] = (float)Direct[index * Stride + i];
        }

        public int IndexAt(int index) => index >= 0 && index < Index.Count ? Index[index] : -1;
    }

    internal class FbxStandInSkin
    {
        public List<FbxStandInCluster> Clusters = new List<FbxStandInCluster>();
    }

    internal class FbxStandInCluster
    {
        public ulong LinkNodeId;
        public int LinkMode;
        public int[] Indices = Array.Empty<int>();
        public double[] Weights = Array.Empty<double>();
        public double[] Transform = new double[16];
        public double[] TransformLink = new double[16];
    }

    internal class FbxStandInBlendShape
    {
        public string Name;
        public List<FbxStandInChannel> Channels = new List<FbxStandInChannel>();
    }

    internal class FbxStandInChannel
    {
        public string Name;
        public double DeformValue;
        public List<FbxStandInShape> Shapes = new List<FbxStandInShape>();
        /// <summary>Deform percent at which each target shape is reached in full.</summary>
        public List<double> FullWeights = new List<double>();
    }

    internal class FbxStandInShape
    {
        public string Name;
        /// <summary>x, y, z per control point.</summary>
        public double[] ControlPoints = Array.Empty<double>();
        public List<FbxStandInLayer> Layers = new List<FbxStandInLayer>();
    }

    internal class FbxStandInMaterial
    {
        public string Name;
        public bool IsPhong;
        public float[] Ambient = { 0, 0, 0 };
        public float[] Diffuse = { 0, 0, 0 };
        public float[] Emissive = { 0, 0, 0 };
        public float[] Specular = { 0, 0, 0 };
        public float[] Reflection = { 0, 0, 0 };
        public float TransparencyFactor;
        public float Shininess;
        public float SpecularFactor;
        public float ReflectionFactor;
        public List<FbxStandInProperty> Properties = new List<FbxStandInProperty>();

        public FbxStandInProperty Property(string name)
        {
            FbxStandInProperty property = Properties.Find(p => p.Name == name);
            if (property == null) Properties.Add(property = new FbxStandInProperty { Name = name });
            return property;
        }
    }

    internal class FbxStandInProperty
    {
        public string Name;
        public List<FbxStandInTexture> Textures = new List<FbxStandInTexture>();
    }

    internal class FbxStandInTexture
    {
        public string Name;
        public string FileName;
        public int TextureUse;
        public int MappingType;
        public int MaterialUse;
        public bool SwapUV;
        public float[] Translation = { 0, 0 };
        public float[] Scale = { 1, 1 };
        public float[] Rotation = { 0, 0 };
        public string EmbeddedContent;
    }

    internal class FbxStandInPose
    {
        public string Name;
        public bool IsBindPose;
        public List<FbxStandInPoseNode> Nodes = new List<FbxStandInPoseNode>();
    }

    internal class FbxStandInPoseNode
    {
        public ulong NodeId;
        /// <summary>16 numbers, row by row.</summary>
        public double[] Matrix = new double[16];
    }

    internal class FbxStandInStack
    {
        public string Name;
        public List<FbxStandInAnimLayer> Layers = new List<FbxStandInAnimLayer>();
    }

    internal class FbxStandInAnimLayer
    {
        public string Name;
    }

    internal class FbxStandInStatus
    {
        public string Message;
    }

    /// <summary>
    /// The exporter's recording instance: the scene it fills and the rate it was created with.
    /// </summary>
    internal class FbxStandInExporter
    {
        public FbxStandInScene Scene;
        public double FrameRate;
    }

    internal static class FbxStandInMath
    {
        public static Vector3 ToVector3(double[] v) => new Vector3((float)v[0], (float)v[1], (float)v[2]);

        public static Quaternion ToQuaternion(double[] q) => new Quaternion((float)q[0], (float)q[1], (float)q[2], (float)q[3]);

        public static double[] ToArray(Quaternion q) => new double[] { q.X, q.Y, q.Z, q.W };

        /// <summary>
        /// 16 numbers row by row: the layout of System.Numerics and of the FBX SDK's matrices,
        /// with the translation in elements 12 to 14.
        /// </summary>
        public static void ToBuffer(Matrix4x4 m, double[] buffer)
        {
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    buffer[row * 4 + column] = m[row, column];
        }

        public static double[] ToBuffer(Matrix4x4 m)
        {
            var buffer = new double[16];
            ToBuffer(m, buffer);
            return buffer;
        }

        /// <summary>
        /// XYZ Euler angles in degrees of q = Rz * Ry * Rx (X applied first), as FBX's eOrderXYZ.
        /// </summary>
        public static Vector3 ToEulerXYZ(Quaternion q)
        {
            q = Quaternion.Normalize(q);
            double r11 = 1 - 2 * (q.Y * q.Y + q.Z * q.Z);
            double r21 = 2 * (q.X * q.Y + q.W * q.Z);
            double r31 = 2 * (q.X * q.Z - q.W * q.Y);
            double r32 = 2 * (q.Y * q.Z + q.W * q.X);
            double r33 = 1 - 2 * (q.X * q.X + q.Y * q.Y);
            double y = Math.Asin(Math.Clamp(-r31, -1.0, 1.0));
            double x = Math.Atan2(r32, r33);
            double z = Math.Atan2(r21, r11);
            const double toDegrees = 180.0 / Math.PI;
            return new Vector3((float)(x * toDegrees), (float)(y * toDegrees), (float)(z * toDegrees));
        }

        /// <summary>
        /// Moves each angle by whole turns to the one nearest the previous key's angle.
        /// </summary>
        public static Vector3 Unwrap(Vector3 euler, Vector3 previous, bool hasPrevious)
        {
            if (!hasPrevious) return euler;
            static float Near(float a, float p) => a + 360f * MathF.Round((p - a) / 360f);
            return new Vector3(Near(euler.X, previous.X), Near(euler.Y, previous.Y), Near(euler.Z, previous.Z));
        }
    }
}
