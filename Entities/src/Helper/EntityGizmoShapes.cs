/*
 * Draws debug wireframes through named line, sphere and text calls on EntitiesGizmo: boxes,
 * bounds, spheres made of three circles, axis crosses and pivots, arcs, cubic Bezier curves, and
 * links between transforms and their parents. Shapes are built in a local frame and then placed
 * with either a Matrix4x4 or a translation and rotation pair, through the MultiplyPoint3x4 and
 * MultiplyWithVector extensions. Many calls build each line's name from a caller prefix plus a
 * fixed suffix, so repeated draws of the same shape reuse the same names. The class has no fields,
 * and every call draws immediately.
 */
using System;
using Entities.Persistence;
using EntityTypes.Color;
using EntityMathematics.Extensions;
using Entities.Physics;
using System.Numerics;

namespace Entities.Helper
{
    public static class EntityGizmoShapes
    {
        /// <summary>
        /// Builds the eight corners from center minus and plus half the size and transforms each
        /// one by matrix. It then draws 12 edges: four around the face at the first Z value, four
        /// around the face at the second Z value, and four joining them. Example: center (0,0,0)
        /// and size (2,2,2) give corners from (-1,-1,-1) to (1,1,1) before the matrix is applied.
        /// </summary>
        public static void DrawWireBox(string prefix, Matrix4x4 matrix, Vector3 center, Vector3 size, Color color)
        {
            var halfSize = size / 2;
            var p0 = center - halfSize;
            var p1 = center + halfSize;
            var p3 = matrix.MultiplyPoint3x4(new Vector3(p0.X, p0.Y, p0.Z)); //lbb
            var p7 = matrix.MultiplyPoint3x4(new Vector3(p1.X, p0.Y, p0.Z)); //rbb
            var p2 = matrix.MultiplyPoint3x4(new Vector3(p0.X, p1.Y, p0.Z)); //ltb
            var p6 = matrix.MultiplyPoint3x4(new Vector3(p1.X, p1.Y, p0.Z)); //rtb
            var p4 = matrix.MultiplyPoint3x4(new Vector3(p0.X, p0.Y, p1.Z)); //lbf
            var p0123 = matrix.MultiplyPoint3x4(new Vector3(p1.X, p0.Y, p1.Z)); //rbf
            var p5 = matrix.MultiplyPoint3x4(new Vector3(p0.X, p1.Y, p1.Z)); //ltf
            var p01234567 = matrix.MultiplyPoint3x4(new Vector3(p1.X, p1.Y, p1.Z)); //rtf


            // front
            EntitiesGizmo.DrawLine(prefix + "box001", p3, p7, color);
            EntitiesGizmo.DrawLine(prefix + "box002", p7, p6, color);
            EntitiesGizmo.DrawLine(prefix + "box003", p6, p2, color);
            EntitiesGizmo.DrawLine(prefix + "box004", p2, p3, color);

            // back
            EntitiesGizmo.DrawLine(prefix + "box011", p4, p0123, color);
            EntitiesGizmo.DrawLine(prefix + "box012", p0123, p01234567, color);
            EntitiesGizmo.DrawLine(prefix + "box013", p01234567, p5, color);
            EntitiesGizmo.DrawLine(prefix + "box014", p5, p4, color);

            // sides
            EntitiesGizmo.DrawLine(prefix + "box021", p4, p3, color);
            // Each of the four joining edges links a corner on one face to the corner with the
            // same X and Y on the other face.
            EntitiesGizmo.DrawLine(prefix + "box022", p0123, p7, color);
            EntitiesGizmo.DrawLine(prefix + "box023", p01234567, p6, color);
            EntitiesGizmo.DrawLine(prefix + "box024", p5, p2, color);
        }

        /// <summary>
        /// Draws three circles of radius 0.5 around the origin and maps every point through matrix.
        /// Each iteration rotates a start offset by the current angle and draws from the previous
        /// point, so the segments chain around each circle. The loop runs steps + 1 times so the
        /// angle reaches the full turn.
        /// </summary>
        public static void DrawWireSphere(string prefix, Matrix4x4 matrix, Color color, int steps = 12)
        {
            var ox = Vector3.UnitX * 0.5f;
            var oy = Vector3.UnitY * 0.5f;
            var oz = Vector3.UnitZ * 0.5f;

            var lastpx = matrix.MultiplyPoint3x4(ox);
            var lastpy = matrix.MultiplyPoint3x4(oy);
            var lastpz = matrix.MultiplyPoint3x4(oz);

            for (int i = 0; i < steps + 1; i++)
            {
                // The arithmetic is integer: 360 / steps is truncated before multiplying. With
                // steps 12, r runs 0, 30, 60 up to 360 at i = 12.
                var r = (360 / steps) * i;

                // Each start offset is rotated about a different axis: the X offset about Y, the Y
                // offset about Z, and the Z offset about X.
                var vy = NumericsExtension.AngleAxis(r, oy).MultiplyWithVector(ox);
                var vz = NumericsExtension.AngleAxis(r, oz).MultiplyWithVector(oy);
                var vx = NumericsExtension.AngleAxis(r, ox).MultiplyWithVector(oz);

                var py = matrix.MultiplyPoint3x4(vy);
                var pz = matrix.MultiplyPoint3x4(vz);
                var px = matrix.MultiplyPoint3x4(vx);

                EntitiesGizmo.DrawLine(prefix, lastpx, py, color);
                EntitiesGizmo.DrawLine(prefix, lastpy, pz, color);
                EntitiesGizmo.DrawLine(prefix, lastpz, px, color);

                // Carries each circle's point into the next iteration so its segments join end to
                // end. lastpx tracks the py circle, lastpy tracks the pz circle, and lastpz tracks
                // the px circle.
                lastpx = py;
                lastpy = pz;
                lastpz = px;
            }
        }

        /// <summary>
        /// Uses the same corners and edge names as the matrix overload. Each corner is rotated and
        /// then offset by translation, so size alone sets the box's extent.
        /// </summary>
        public static void DrawWireBox(string prefix, Vector3 translation, Quaternion rotation, Vector3 center, Vector3 size, Color color)
        {
            var halfSize = size / 2;
            var p0 = center - halfSize;
            var p1 = center + halfSize;
            var p3 = translation + rotation.MultiplyWithVector(new Vector3(p0.X, p0.Y, p0.Z)); //lbb
            var p7 = translation + rotation.MultiplyWithVector(new Vector3(p1.X, p0.Y, p0.Z)); //rbb
            var p2 = translation + rotation.MultiplyWithVector(new Vector3(p0.X, p1.Y, p0.Z)); //ltb
            var p6 = translation + rotation.MultiplyWithVector(new Vector3(p1.X, p1.Y, p0.Z)); //rtb
            var p4 = translation + rotation.MultiplyWithVector(new Vector3(p0.X, p0.Y, p1.Z)); //lbf
            var p0123 = translation + rotation.MultiplyWithVector(new Vector3(p1.X, p0.Y, p1.Z)); //rbf
            var p5 = translation + rotation.MultiplyWithVector(new Vector3(p0.X, p1.Y, p1.Z)); //ltf
            var p01234567 = translation + rotation.MultiplyWithVector(new Vector3(p1.X, p1.Y, p1.Z)); //rtf

            // front
            EntitiesGizmo.DrawLine(prefix + "box001", p3, p7, color);
            EntitiesGizmo.DrawLine(prefix + "box002", p7, p6, color);
            EntitiesGizmo.DrawLine(prefix + "box003", p6, p2, color);
            EntitiesGizmo.DrawLine(prefix + "box004", p2, p3, color);

            // back
            EntitiesGizmo.DrawLine(prefix + "box011", p4, p0123, color);
            EntitiesGizmo.DrawLine(prefix + "box012", p0123, p01234567, color);
            EntitiesGizmo.DrawLine(prefix + "box013", p01234567, p5, color);
            EntitiesGizmo.DrawLine(prefix + "box014", p5, p4, color);

            // sides
            EntitiesGizmo.DrawLine(prefix + "box021", p4, p3, color);
            EntitiesGizmo.DrawLine(prefix + "box022", p0123, p7, color);
            EntitiesGizmo.DrawLine(prefix + "box023", p01234567, p6, color);
            EntitiesGizmo.DrawLine(prefix + "box024", p5, p2, color);
        }

        public static void DrawBounds(string prefix, Bounds bounds, Color color)
        {
            // Passes the identity matrix, so the box stays aligned with the axes of the space the
            // bounds are in. Edge names gain the suffix bounds after the prefix.
            DrawWireBox(prefix + "bounds", Matrix4x4.Identity, bounds.Center, bounds.Size, color);
        }

        /// <summary>
        /// The point named right is the matrix's image of the origin. The unit axes, scaled by
        /// size, pass through MultiplyPointVector. Each line runs from right minus a vector to
        /// right plus it, so each arm spans twice the scaled axis.
        /// </summary>
        public static void Cross(string prefix, Matrix4x4 matrix, float size, Vector4 color)
        {
            var right = matrix.MultiplyPoint3x4(Vector3.Zero);
            var rightVec = matrix.MultiplyPointVector(Vector3.UnitX * size);
            var upVec = matrix.MultiplyPointVector(Vector3.UnitY * size);
            var forwardVec = matrix.MultiplyPointVector(Vector3.UnitZ * size);

            EntitiesGizmo.DrawLine(prefix + "cross01x", right - rightVec, right + rightVec, color);
            EntitiesGizmo.DrawLine(prefix + "cross01y", right - upVec, right + upVec, color);
            EntitiesGizmo.DrawLine(prefix + "cross01z", right - forwardVec, right + forwardVec, color);
        }

        /// <summary>
        /// Uses the same origin and axis vectors as Cross, but each line starts at the origin and
        /// runs one way only, giving three rays from the pivot point.
        /// </summary>
        public static void Pivot(string prefix, Matrix4x4 matrix, float size, Vector4 color)
        {
            var right = matrix.MultiplyPoint3x4(Vector3.Zero);
            var rightVec = matrix.MultiplyPointVector(Vector3.UnitX * size);
            var upVec = matrix.MultiplyPointVector(Vector3.UnitY * size);
            var forwardVec = matrix.MultiplyPointVector(Vector3.UnitZ * size);

            EntitiesGizmo.DrawLine(prefix + "pivot01x", right, right + rightVec, color);
            EntitiesGizmo.DrawLine(prefix + "pivot01y", right, right + upVec, color);
            EntitiesGizmo.DrawLine(prefix + "pivot01z", right, right + forwardVec, color);
        }

        public static void Pivot(string prefix, Vector3 position, Quaternion rotation, float size, Vector4 color)
        {
            // Builds the matrix with ComposeMatrix and reuses the matrix overload, so the names
            // and lengths match it.
            var matrix = position.ComposeMatrix(rotation);

            Pivot(prefix, matrix, size, color);
        }

        /// <summary>
        /// The radius vector (0, radius, 0) is turned by the Z angle from Euler, then oriented by
        /// axis.LookRotation(secondaxis), then offset by pos. Samples are taken at arcMin plus
        /// arcLength/(count - 1) times i, so i = 0 lands on arcMin and i = count - 1 on arcMax.
        /// Example: arcMin 0, arcMax 90 and count 4 sample 0, 30, 60 and 90.
        /// </summary>
        public static void Arc(string prefix, Vector3 pos, Vector3 axis, Vector3 secondaxis, float radius, float arcMin, float arcMax, Vector4 color, int count = 12, bool closedPie = true)
        {
            var lastpoint = pos + axis.LookRotation(secondaxis).MultiplyWithVector(NumericsExtension.Euler(0, 0, arcMin).MultiplyWithVector(new Vector3(0, radius, 0)));
            var arcLength = arcMax - arcMin;

            if (closedPie)
                EntitiesGizmo.DrawLine(prefix + "arcA", pos, lastpoint, color);
            // Raising count to at least 3 keeps count - 1 above zero in the step division. It runs
            // after the first pie edge, which does not depend on count.
            if (count < 3) count = 3;
            // The first iteration draws from the start point to the sample at arcMin, which uses
            // the same angle as the start point.
            for (int i = 0; i < count; i++)
            {
                var point = pos + axis.LookRotation(secondaxis).MultiplyWithVector(NumericsExtension.Euler(0, 0, arcLength / (count - 1) * i + arcMin).MultiplyWithVector(new Vector3(0, radius, 0)));
                EntitiesGizmo.DrawLine(prefix + "arc" + i, lastpoint, point, color);
                lastpoint = point;
            }
            // The closing edge runs from pos to the last sample, which sits at arcMax.
            if (closedPie)
                EntitiesGizmo.DrawLine(prefix + "arcB", pos, lastpoint, color);
        }

        /// <summary>
        /// https://catlikecoding.com/unity/tutorials/curves-and-splines
        /// </summary>
        public static void Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, int segments = 12)
        {
            // The polyline starts at a. When segments is zero or less, the loop body never runs
            // and nothing is drawn.
            var prev = a;
            // Samples t from 1/segments to 1.
            var step = 1f / segments;
            for (int i = 1; i <= segments; i++)
            {
                var t = step * i;
                var current = Entities.Helper.Bezier.GetPoint(a, b, c, d, t);
                // Every segment uses the fixed name Bezier rather than a caller prefix.
                EntitiesGizmo.DrawLine("Bezier", prev, current, color);
                prev = current;
            }
        }

        /// <summary>
        /// Draws each component's link to its parent: a yellow line between the two positions, a
        /// yellow sphere at the component, and optionally a white name label. The entity name
        /// serves as the gizmo name for the line, the sphere and the text.
        /// </summary>
        public static void RenderLinkedTransformComponents(Components.TransformComponent[] transforms, float dtr, bool drawLines = true, bool drawCenters = true, bool drawNames = false)
        {
            foreach (var component in transforms)
            {
                // The null-conditional chain sends null components, null entities, parentless
                // entities and entities whose parent is the root to the skip branch before any
                // other member is read.
                if (component?.entity?.parent == null || component.entity.parent.IsRoot())
                {
                    continue;
                }

                var localpos = component.position;
                var parentpos = component.parent.position;
                if (drawLines)
                {
                    EntitiesGizmo.DrawLine(component.entity.name, localpos, parentpos, Color.yellow);
                }

                if (drawCenters)
                {
                    var localrot = component.rotation;
                    
                    //Test to make knuckles visible
                    var size = Math.Clamp(component.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);

                    // The size is half the squared local offset, clamped to the range 0.005 to
                    // 0.02. An offset of length 0.1 gives 0.005, 0.15 gives 0.01125, and 0.2 or
                    // more gives 0.02.
                    EntitiesGizmo.DrawSphere(component.entity.name, localpos, localrot, size, Color.yellow);
                }
                if (drawNames)
                {
                    // Lowercasing first hides labels for any entity whose name contains finger in
                    // any casing.
                    if(!component.entity.name.ToLower().Contains("finger"))
                        EntitiesGizmo.DrawText(component.entity.name, localpos, component.entity.name, Color.white, 0.5f, 0, 0.5f, 0.5f);
                }
            }
        }

        /// <summary>
        /// World-space variant for plain Transform arrays. Parentless transforms are skipped, links
        /// and centers are drawn green, and every gizmo name is empty.
        /// </summary>
        public static void RenderLinkedTransforms(EntityTypes.Transform[] transforms, bool drawLines, bool drawCenters)
        {
            foreach (var transform in transforms)
            {
                if (transform.parent == null)
                {
                    continue;
                }

                var localpos = transform.GetWorldPosition();
                var parentpos = transform.parent.GetWorldPosition();
                if (drawLines)
                {
                    EntitiesGizmo.DrawLine("", localpos, parentpos, Color.green);
                }

                if (drawCenters)
                {
                    //Test to make knuckles visible
                    var wRot = transform.rotation;
                    // Uses the same clamped size rule as above, based on the transform's local
                    // position.
                    var size = Math.Clamp(transform.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);

                    EntitiesGizmo.DrawSphere("", localpos, wRot, size, Color.green);
                }
            }
        }

        /// <summary>
        /// Works like the overload above, but world positions are first mapped through matrix. The
        /// sphere's rotation comes from matrix combined with localToWorldMatrix, so it follows the
        /// same extra transform.
        /// </summary>
        public static void RenderLinkedTransforms(EntityTypes.Transform[] transforms, bool drawLines, bool drawCenters, Matrix4x4 matrix)
        {
            foreach (var transform in transforms)
            {
                if (transform.parent == null)
                {
                    continue;
                }

                var localpos = matrix.MultiplyPoint(transform.GetWorldPosition());
                var parentpos = matrix.MultiplyPoint(transform.parent.GetWorldPosition());
                if (drawLines)
                {
                    EntitiesGizmo.DrawLine("", localpos, parentpos, Color.green);
                }

                if (drawCenters)
                {
                    var size = Math.Clamp(transform.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);
                    // GetQuaternion takes the sphere's orientation from the combined matrix. The
                    // size still comes from the untransformed local position.
                    var wMat = matrix * transform.localToWorldMatrix;
                    var solverQuat = wMat.GetQuaternion();
                    EntitiesGizmo.DrawSphere("", localpos, solverQuat, size, Color.green);
                }
            }
        }
    }
}
