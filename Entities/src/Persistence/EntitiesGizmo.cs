using System.Collections.Concurrent;
using System.Numerics;
using Color = EntityTypes.Color.Color;

namespace Entities.Persistence
{
    /// <summary>
    /// Debug drawing of lines, rays, spheres, discs and texts in world (or screen) space. The
    /// entities have no renderer of their own: while enabled, each call is kept as a GizmoShape
    /// in shapes for the host to draw, the oldest dropped beyond MAX_SHAPES.
    /// </summary>
    public static class EntitiesGizmo
    {
        public enum ShapeType { Line, Ray, Sphere, Disc, Text, ScreenText }

        public struct GizmoShape
        {
            public ShapeType type;
            public string id;
            public Vector3 position;
            public Vector3 end;
            public Quaternion rotation;
            public float size;
            public Vector4 color;
            public string text;
        }

        public const int MAX_SHAPES = 10000;

        private static readonly Vector4 s_defaultColor = Vector4.One;

        /// <summary>
        /// Off by default, so drawing calls cost nothing unless a host asks for the shapes.
        /// </summary>
        public static bool enabled { get; set; } = false;

        public static readonly ConcurrentQueue<GizmoShape> shapes = new ConcurrentQueue<GizmoShape>();

        private static void Add(GizmoShape shape)
        {
            if (!enabled) return;
            shapes.Enqueue(shape);
            while (shapes.Count > MAX_SHAPES && shapes.TryDequeue(out _)) { }
        }

        public static void DrawLine(string id, Vector3 from, Vector3 to) => DrawLine(id, from, to, s_defaultColor);

        public static void DrawLine(string id, Vector3 from, Vector3 to, Color color) => DrawLine(id, from, to, (Vector4)color);

        public static void DrawLine(string id, Vector3 from, Vector3 to, Vector4 color) =>
            Add(new GizmoShape { type = ShapeType.Line, id = id, position = from, end = to, rotation = Quaternion.Identity, color = color });

        public static void DrawRay(string id, Vector3 origin, Vector3 direction) => DrawRay(id, origin, direction, s_defaultColor);

        public static void DrawRay(string id, Vector3 origin, Vector3 direction, Color color) => DrawRay(id, origin, direction, (Vector4)color);

        public static void DrawRay(string id, Vector3 origin, Vector3 direction, Vector4 color) =>
            Add(new GizmoShape { type = ShapeType.Ray, id = id, position = origin, end = origin + direction, rotation = Quaternion.Identity, color = color });

        public static void DrawSphere(string id, Vector3 position, float radius) => DrawSphere(id, position, Quaternion.Identity, radius, s_defaultColor);

        public static void DrawSphere(string id, Vector3 position, float radius, Color color) => DrawSphere(id, position, Quaternion.Identity, radius, (Vector4)color);

        public static void DrawSphere(string id, Vector3 position, float radius, Vector4 color) => DrawSphere(id, position, Quaternion.Identity, radius, color);

        public static void DrawSphere(string id, Vector3 position, Quaternion rotation, float radius, Color color) => DrawSphere(id, position, rotation, radius, (Vector4)color);

        public static void DrawSphere(string id, Vector3 position, Quaternion rotation, float radius, Vector4 color) =>
            Add(new GizmoShape { type = ShapeType.Sphere, id = id, position = position, rotation = rotation, size = radius, color = color });

        public static void DrawDisc(string id, Vector3 position, float radius, Quaternion rotation, Color color) => DrawDisc(id, position, radius, rotation, (Vector4)color);

        /// <summary>
        /// A disc of the given radius lying in the plane whose normal is rotation applied to up.
        /// </summary>
        public static void DrawDisc(string id, Vector3 position, float radius, Quaternion rotation, Vector4 color) =>
            Add(new GizmoShape { type = ShapeType.Disc, id = id, position = position, rotation = rotation, size = radius, color = color });

        public static void DrawText(string id, Vector3 position, string text, float relativesize = 1, float fragment = 0) =>
            DrawText(id, position, text, Color.white, relativesize, fragment, 0.5f, 0.5f);

        /// <summary>
        /// Text anchored at its pivot (0..1 in both axes, 0.5 centred) at a world position.
        /// </summary>
        public static void DrawText(string id, Vector3 position, string text, Color color, float relativesize, float fragment, float pivotX, float pivotY) =>
            Add(new GizmoShape { type = ShapeType.Text, id = id, position = position, end = new Vector3(pivotX, pivotY, fragment), rotation = Quaternion.Identity, size = relativesize, color = (Vector4)color, text = text });

        /// <summary>
        /// Text at a screen position in pixels.
        /// </summary>
        public static void DrawText(string id, Vector2 screenPosition, string text, float relativesize = 1, float fragment = 0) =>
            Add(new GizmoShape { type = ShapeType.ScreenText, id = id, position = new Vector3(screenPosition, 0), end = new Vector3(0, 0, fragment), rotation = Quaternion.Identity, size = relativesize, color = s_defaultColor, text = text });
    }
}
