/*
 * Solves poses for an array of KinematicJoint structs that forms a flattened tree. In that tree
 * each joint stores its parent index and a contiguous run of child indices, and each child's index
 * is always higher than its parent's. BuildJointHierarchy builds this layout from a transform
 * tree. TryRunWithParameters then runs iterations of optional spine smoothing, a forward pass from
 * leaves to root and a backward pass from root outward, followed by optional DynamicsSolve
 * averaging passes, and re-attaches children with SolveHierarchy between stages. The
 * ApplyTransformation overloads write the solved poses back to the transforms. The static counters
 * SolverStep and SolverBreak are shared by every solve and let a run stop after a set number of
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Persistence;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Color;

namespace Entities.Helper.IK
{
    /// <summary>
    /// Human biomechanics Joints, not robotics IK
    /// </summary>
    public static class InverseKinematicSolver
    {
        /// <summary>
        /// Debug step counter
        /// </summary>
        public static int SolverStep = 0;
        /// <summary>
        /// Debug break step counter
        /// </summary>
        public static int SolverBreak = 0;

        /// <summary>
        /// When true, DrawHierachy also prints the hinge limit's Rotation as text for hinge joints
        /// whose _freeDOF is false.
        /// </summary>
        private static bool s_showHingeJointLimitAngleValue = false;

        /// <summary>
        /// Solver
        /// </summary>
        /// <param name="bodies"></param>
        public static void DynamicsSolve(KinematicJoint[] bodies)
        {
            // Per-body accumulators: XYZ collect weighted position corrections and W collects
            // their total weight, so dividing XYZ by W later gives the weighted mean correction.
            System.Numerics.Vector4[] force = new System.Numerics.Vector4[bodies.Length];
            System.Numerics.Vector4[] torque = new System.Numerics.Vector4[bodies.Length];
            // Counts how many rotations have been blended into each parentSpaceTorque entry;
            // blending the nth one with weight 1/n keeps the entry a running average instead of
            // letting the last contribution dominate.
            int[] solveCount = new int[bodies.Length];
            Quaternion[] parentSpaceTorque = new Quaternion[bodies.Length];
            for (var i = 0; i < parentSpaceTorque.Length; i++)
            {
                // Starting from identity means a body that receives no rotation contributions is
                // left unrotated when the pending rotations are applied at the end.
                parentSpaceTorque[i] = Quaternion.Identity;
            }

            // Target pull: a body with solvePosition adds its full offset to its target with
            // weight 1.
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].solvePosition)
                {
                    force[i] += ForceValue((bodies[i].targetPosition - bodies[i].position), 1f, 1f);
                }
            }

            // Link pass: for each parent-child pair, the gap between where the child is and where
            // the parent's pose says it should attach is shared between the two bodies.
            for (int i = 0; i < bodies.Length; i++)
            {
                int parentId = bodies[i].parentIndex;
                int bodyId = i;
                if (parentId < 0) continue;

                // Attachment point of this child implied by the parent's current position and
                // rotation.
                Vector3 localPosition = bodies[parentId].position + bodies[parentId].rotation.MultiplyWithVector(bodies[bodyId].localPosition);
                Vector3 bodyPosition = bodies[bodyId].position;

                // Vector from that attachment point to the child's actual position; it is zero
                // when the link is intact.
                Vector3 torqueAxis = (bodyPosition - localPosition);

                // Share of the correction given to the child, while the parent takes 1 - weight.
                // With 0.5 and a gap of (0,0.2,0), the parent is pulled by (0,0.1,0) and the child
                // by (0,-0.1,0).
                float weight = 0.5f;

                if (weight < 1f)
                {
                    force[parentId] += ForceValue(torqueAxis, (1f - weight), 1f);

                    // Rotation about the parent's pivot that swings the attachment point part of
                    // the way toward the child; it is averaged into the parent's pending rotation.
                    Vector3 p = bodies[parentId].Pivot;
                    Vector3 from = localPosition - p;
                    Vector3 to = localPosition + (torqueAxis * (1f - weight)) - p;

                    var rot = Vector3Extensions.FromToRotation(from, to);

                    // Incremental average: the first contribution replaces identity fully, the
                    // second is blended in at one half, the third at one third.
                    parentSpaceTorque[parentId] = System.Numerics.Quaternion.Lerp(parentSpaceTorque[parentId], rot, 1f / ++solveCount[parentId]);
                }

                if (weight > 0f)
                {
                    force[bodyId] += ForceValue(-torqueAxis, weight, 1f);

                    // Matching rotation about the child's own pivot that swings it back toward the
                    // attachment point.
                    Vector3 p = bodies[bodyId].Pivot;
                    Vector3 from = bodyPosition - p;
                    Vector3 to = bodyPosition - (torqueAxis * weight) - p;

                    var rot = Vector3Extensions.FromToRotation(from, to);

                    parentSpaceTorque[bodyId] = Quaternion.Lerp(parentSpaceTorque[bodyId], rot, 1f / ++solveCount[bodyId]);
                }
            }

            // Limit pass: a joint whose parent-relative rotation lies outside its limit gets a
            // correction toward the limit, and its parent gets the inverse, so the two bodies
            // share the fix.
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].RotationLimit == null) continue;
                int parentId = bodies[i].parentIndex;

                Quaternion torqueValue = Quaternion.Identity;
                // The body's rotation expressed in its parent's frame, which is the form
                // SolveLimit clamps.
                Quaternion local = (Quaternion.Inverse(bodies[parentId].rotation)) * bodies[i].rotation;
                Quaternion limit = bodies[i].SolveLimit(local);

                if (QuaternionExtensions.Angle(local, limit) > float.Epsilon)
                {
                    Quaternion global = bodies[parentId].rotation * limit;
                    // World-space delta that takes the current rotation to the limited one,
                    // because torqueValue * rotation equals parent.rotation * limit.
                    torqueValue = global * Quaternion.Inverse(bodies[i].rotation);

                    //correct body rotation
                    if (parentSpaceTorque[i].W == 0f) parentSpaceTorque[i] = Quaternion.Identity;
                    parentSpaceTorque[i] = Quaternion.Lerp(parentSpaceTorque[i], torqueValue, 1f / ++solveCount[i]);

                    //correct parent rotation
                    if (parentSpaceTorque[parentId].W == 0f) parentSpaceTorque[i] = Quaternion.Identity;
                    // The parent receives the inverse delta, which turns it the opposite way.
                    parentSpaceTorque[parentId] = Quaternion.Lerp(parentSpaceTorque[parentId],System.Numerics.Quaternion.Inverse(torqueValue), 1f / ++solveCount[parentId]);
                }
            }

            // Apply pass: each body's averaged translation and rotation are committed only after
            // all contributions are gathered, so the order of bodies does not affect the result.
            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 linear = Vector3.Zero;

                bool isRoot = bodies[i].parentIndex < 0;

                Vector3 pivotPosition = bodies[i].position + bodies[i].rotation.MultiplyWithVector(bodies[i].localPivot);

                Quaternion angular = Quaternion.Identity;
                // W is positive only when at least one force was added; otherwise the body keeps
                // its position. Example: a target pull of (0.4,0,0) and a link share of
                // (0,-0.1,0), each with weight 1, sum to (0.4,-0.1,0) over W 2, which moves the
                // body by (0.2,-0.05,0).
                if (force[i].W > 0f)
                {
                    linear = new Vector3(force[i].X, force[i].Y, force[i].Z) / force[i].W;
                }

                // A NaN in the translation or rotation X component resets the body to the origin
                // and identity, so NaN does not carry into later passes.
                if (float.IsNaN(linear.X) || float.IsNaN(parentSpaceTorque[i].X))
                {
                    bodies[i].rotation = Quaternion.Identity;
                    bodies[i].position = Vector3.Zero;
                }
                else
                {
                    bodies[i].position +=  linear;
                    // Pre-multiplying applies the averaged delta in world space; Normalize removes
                    // drift from the blended quaternions.
                    bodies[i].rotation = System.Numerics.Quaternion.Normalize(parentSpaceTorque[i] * bodies[i].rotation);
                }
            }
        }

        /// <summary>
        /// Re-attaches every child at its localPosition from its parent's position and rotation,
        /// leaving rotations untouched. Each child run sits after its parent, so a parent's
        /// position is final before its children are placed, and one ascending pass updates the
        /// whole tree.
        /// </summary>
        private static void SolveHierarchy(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].childcount > 0)
                {
                    for (int c = 0; c < bodies[i].childcount; c++)
                    {
                        var child = bodies[i].childindex + c;

                        bodies[child].position = bodies[i].position +
                                                 bodies[i].rotation.MultiplyWithVector(bodies[child].localPosition);

                    }
                }
            }
        }

        /// <summary>
        /// Build an array of KinematicJoints from a root node
        /// </summary>
        /// <param name="transformroot"></param>
        /// <param name="ends"></param>
        /// <returns></returns>
        public static KinematicJoint[] BuildJointHierarchy(ITransform transformroot, ITransform[] ends = null)
        {
            // Flat list with the root at index 0; each node's children are added as one contiguous
            // run before any of their descendants.
            var jointHierarchy = new List<JointContainer>();

            JointContainer root = new JointContainer(transformroot, -1);

            jointHierarchy.Add(root);

            AppendJointHierarchy(root, jointHierarchy, ends);

            KinematicJoint[] bodies = new KinematicJoint[jointHierarchy.Count];

            // The root has no parent, and -1 is the marker every pass uses to detect the root.
            bodies[0].parentIndex = -1;

            for (int x = 0; x < bodies.Length; x++)
            {
                ref var body = ref bodies[x];
                body.Set(jointHierarchy[x]);

                // Walking each body's child run gives those children their parent index, so
                // parentIndex always points to a lower index.
                for (int c = 0; c < body.childcount; c++)
                {
                    var child = body.childindex + c;
                    bodies[child].parentIndex = x;
                }
            }

            return bodies;
        }

        /// <summary>
        /// Linker for joint hierarchy
        /// </summary>
        /// <param name="joint"></param>
        /// <param name="jointHierarchy"></param>
        /// <param name="ends"></param>
        private static void AppendJointHierarchy(JointContainer joint, List<JointContainer> jointHierarchy, ITransform[] ends = null)
        {
            // Children are appended starting at the current end of the list, so this is the index
            // of the first child.
            joint.childindex = jointHierarchy.Count;

            // A transform listed in ends becomes a leaf: its children are not added, and
            // childindex -1 marks the empty run.
            if (ends != null && ends.Contains(joint.transform))
            {
                joint.childcount = 0;
                joint.childindex = -1;
                return;
            }

            var remoteLinks = new List<JointContainer>();

            // All direct children are appended first and recursed into only afterwards, which
            // keeps each child run contiguous; recursing inside this loop would interleave
            // grandchildren between siblings.
            for (int c = 0; c < joint.transform.childCount; c++)
            {
                var newjoint = new JointContainer(joint.transform.GetChild(c), jointHierarchy.Count - 1);

                remoteLinks.Add(newjoint);
                jointHierarchy.Add(newjoint);

            }

            foreach (var link in remoteLinks)
            {
                AppendJointHierarchy(link, jointHierarchy, ends);
            }
        }


        /// <summary>
        /// XYZ end up as vec * bias * strength² and W as strength², because the vector is scaled by
        /// bias * strength and then scaled again by strength. With the default strength 1, vec
        /// (2,0,0) and bias 0.5 give (1,0,0,1).
        /// </summary>
        private static System.Numerics.Vector4 ForceValue(System.Numerics.Vector3 vec, float bias,
            float strength = 1f)
        {
            float b = bias * strength;
            return new System.Numerics.Vector4(vec.X * b, vec.Y * b, vec.Z * b, strength) * strength;
        }

        /// <summary>
        /// Apply kinematic solver values to transform bones
        /// </summary>
        /// <param name="bodies"></param>
        public static void ApplyTransformation(KinematicJoint[] bodies)
        {
            // Relative transforms are computed from the solved poses before any bone is written.
            UpdateRelativeTransforms(bodies);

            // Only the root receives a world position; every other bone receives only a world
            // rotation and keeps its own offset.
            bodies[0].transform.SetWorldPosition(bodies[0].position);
            for (int i = 0; i < bodies.Length; i++)
            {
                // A leaf with solveRotation takes its target rotation directly, and every other
                // body takes its solved rotation; ascending order writes parents before children.
                if (bodies[i].childcount == 0)
                {
                    if (bodies[i].solveRotation)
                    {
                        bodies[i].transform.SetWorldRotation(bodies[i].targetRotation);
                    }
                    else
                    {
                        bodies[i].transform.SetWorldRotation(bodies[i].rotation);
                    }
                }
                else
                {
                    bodies[i].transform.SetWorldRotation(bodies[i].rotation);
                }
            }
        }

        /// <summary>
        /// Apply kinematic solver values to transform bones, weighed with factor (animation weight)
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="factor"></param>
        public static void ApplyTransformation(KinematicJoint[] bodies, float factor)
        {
            // factor blends between the bone's current transform and the solved pose: 0 leaves the
            // transform unchanged, 1 applies the solve, and 0.5 lands halfway.
            Vector3 position = Vector3.Lerp(bodies[0].transform.GetWorldPosition(), bodies[0].position, factor);
            bodies[0].transform.SetWorldPosition(position);

            for (int i = 0; i < bodies.Length; i++)
            {
                ref var body = ref bodies[i];

                if (body.parentIndex >= 0)
                {
                    ref var parent = ref bodies[body.parentIndex];

                    // The solved rotation is turned into parent-relative form and blended with the
                    // transform's local rotation. It is then composed with the parent transform's
                    // world rotation, which this loop has already written because parents have
                    // lower indices.
                    Quaternion localRotation = Quaternion.Lerp(body.transform.localRotation,
                        parent.rotation.Invert() * body.rotation, factor);
                    body.transform.SetWorldRotation(body.transform.parent.GetWorldRotation() * localRotation);
                }
                else
                {
                    Quaternion rotation = Quaternion.Lerp(body.transform.GetWorldRotation(), body.rotation, factor);
                    body.transform.SetWorldRotation(rotation);
                }
            }
        }

        /// <summary>
        /// Apply relative transformations to all bodies
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="factor"></param>
        public static void ApplyRelativeTransformation(KinematicJoint[] bodies, float factor)
        {
            // Each body gets its parent's solved position and rotation; the root gets the origin
            // and identity, so its relative transform is global.
            for (int i = 0; i < bodies.Length; i++)
            {
                ref var body = ref bodies[i];

                if (body.parentIndex >= 0)
                {
                    ref var parent = ref bodies[body.parentIndex];

                    body.ApplyRelativeLocalTransform(parent.position, parent.rotation, factor);
                }
                else
                {
                    body.ApplyRelativeGlobalTransform(Vector3.Zero, Quaternion.Identity, factor);
                }
            }
        }

        /// <summary>
        /// Reset all bodies to defailt position and rotation
        /// </summary>
        /// <param name="bodies"></param>
        public static void UpdateKinematicJoints(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].ResetTransform();
            }
        }

        /// <summary>
        /// Same parent/root split as ApplyRelativeTransformation, but it only computes the relative
        /// transforms that ApplyTransformation reads before writing bones.
        /// </summary>
        private static void UpdateRelativeTransforms(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                ref var body = ref bodies[i];

                if (bodies[i].parentIndex >= 0)
                {
                    ref var parent = ref bodies[body.parentIndex];

                    body.CalculateRelativeLocalTransform(parent.position, parent.rotation);
                }
                else
                {
                    body.CalculateRelativeGlobalTransform(Vector3.Zero, Quaternion.Identity);
                }
            }
        }

        
        /// <summary>
        /// Debug Draw the joint hierarchy
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="color"></param>
        public static void DrawHierachy(KinematicJoint[] bodies, Color color)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                // For bodies with a position target, a red line shows the remaining gap to that
                // target.
                if(bodies[i].solvePosition)
                    EntitiesGizmo.DrawLine("stick",bodies[i].position, bodies[i].targetPosition, Color.red);
                // Bones are drawn from each body to where its children attach under its current
                // rotation. A body cut off by ends has no solver children, so its transform's
                // children are drawn instead under the separate "stick-2" label.
                if (bodies[i].childcount > 0)
                {
                    for (int c = 0; c < bodies[i].childcount; c++)
                    {
                        var child = bodies[i].childindex + c;
                        EntitiesGizmo.DrawLine("stick",bodies[i].position,
                            bodies[i].position + bodies[i].rotation.MultiplyWithVector(bodies[child].localPosition), color);
                    }
                }
                else if (bodies[i].transform.childCount > 0)
                {
                    for (int c = 0; c < bodies[i].transform.childCount; c++)
                    {
                        var child = bodies[i].transform.GetChild(c);
                        EntitiesGizmo.DrawLine("stick-2",bodies[i].position,
                            bodies[i].position + bodies[i].rotation.MultiplyWithVector(child.localPosition), color);
                    }
                }

                // Limit gizmos are drawn at the joint in the parent's frame; this reads
                // bodies[parentIndex], so a limited joint is expected to have a parent.
                if (bodies[i].HasRotationLimit())
                {
                    System.Numerics.Quaternion parentRotation = bodies[bodies[i].parentIndex].rotation;
                    System.Numerics.Quaternion local = System.Numerics.Quaternion.Inverse(parentRotation) *
                                                       bodies[i].rotation;
                    System.Numerics.Vector3 position = bodies[i].position;

                    switch (bodies[i].RotationLimit)
                    {
                        case CharacterJointLimit charlimit:
                        {
                            // A character limit draws three arcs, one per axis of the limit's own
                            // Rotation in parent space, each spanning Min to Max: X in red, Y in
                            // green and Z in blue.
                            System.Numerics.Quaternion global = parentRotation * charlimit.Rotation;

                            Vector3 right =
                                global.MultiplyWithVector(Vector3.UnitX);
                            Vector3 up =
                                global.MultiplyWithVector(Vector3.UnitY);
                            Vector3 forward =
                                global.MultiplyWithVector(Vector3.UnitZ);

                            EntityGizmoShapes.Arc("EntityGizmoShapes.Arc", position, -right, -up, radius: 0.1f,
                                charlimit.Min.X, charlimit.Max.X, EntityTypes.Color.Color.red, 16);
                            EntityGizmoShapes.Arc("EntityGizmoShapes.Arc",position, -forward, -up, radius: 0.1f,
                                charlimit.Min.Y, charlimit.Max.Y, EntityTypes.Color.Color.green, 16);
                            EntityGizmoShapes.Arc("EntityGizmoShapes.Arc",position, -up, -right, radius: 0.1f,
                                charlimit.Min.Z, charlimit.Max.Z, EntityTypes.Color.Color.blue, 16);
                        }
                            break;
                        case HingeJointLimit hingelimit:
                        {
                            System.Numerics.Quaternion global = parentRotation;

                            Vector3 primary =
                                global.MultiplyWithVector(hingelimit.Axis);
                            Vector3 secondary =
                                global.MultiplyWithVector(hingelimit.SecondaryAxis);

                            // The hinge arc spans the limit's minimum to maximum degrees, offset
                            // by -90, in the plane of Axis and SecondaryAxis rotated into parent
                            // space.
                            EntityGizmoShapes.Arc("EntityGizmoShapes.Arc",position, primary, secondary, radius: 0.1f,
                                hingelimit.GetMinInDegrees() - 90, hingelimit.GetMaxInDegrees() - 90,
                                EntityTypes.Color.Color.red);

                            if (s_showHingeJointLimitAngleValue && !hingelimit._freeDOF)
                            {
                                EntitiesGizmo.DrawText("hingespine", position,
                                    string.Format("{0}", hingelimit.Rotation), relativesize: 1, fragment: 0);
                            }

                        }
                            break;
                    }

                }
            }
        }

        /// <summary>
        /// Calculate average Position of childs
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        private static System.Numerics.Vector3 AverageChildrenPosition(KinematicJoint[] bodies, int i)
        {
            // Returns the mean world position of the children; a leaf returns Vector3.Zero, not
            // its own position. Children at (0,1,0) and (0,3,0) give (0,2,0).
            System.Numerics.Vector3 sum = System.Numerics.Vector3.Zero;
            int cnt = bodies[i].childcount;

            if (cnt == 0)
                return sum;

            int index = bodies[i].childindex;
            for (int c = 0; c < bodies[i].childcount; c++)
            {
                int child = index + c;
                sum += bodies[child].position;
            }

            return sum / cnt;
        }

        /// <summary>
        /// Solve body rotational constraint
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="i"></param>
        /// <param name="torque"></param>
        /// <returns></returns>
        private static bool TrySolveRotationLimit(KinematicJoint[] bodies, int i, ref System.Numerics.Quaternion torque)
        {

            // Without a limit, torque is reset to identity; for a root, torque is left as passed
            // in. Both cases return false.
            if (!bodies[i].HasRotationLimit())
            {
                torque = System.Numerics.Quaternion.Identity;
                return false;
            }

            int parentId = bodies[i].parentIndex;

            if (parentId < 0)
            {
                return false;
            }

            System.Numerics.Quaternion local = System.Numerics.Quaternion.Inverse(bodies[parentId].rotation) * bodies[i].rotation;

            System.Numerics.Quaternion limit = bodies[i].SolveLimit(local);

            System.Numerics.Quaternion global = bodies[parentId].rotation * limit;

            if ((System.Numerics.Quaternion.Inverse(limit) * local).LengthSquared() > float.Epsilon)
            {
                // On true, torque is the world rotation that, pre-multiplied onto the body's
                // current rotation, gives parent.rotation * limit.
                torque = global * System.Numerics.Quaternion.Inverse(bodies[i].rotation);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// bias selects who absorbs the limit. A bias of -1 does nothing, and 1 snaps the body onto
        /// its limited rotation. Any other value leaves the body as it is and turns the parent by
        /// the inverse correction, but only when that parent has exactly one child.
        /// </summary>
        private static void SolveRotationLimitFor(KinematicJoint[] bodies, int i, float bias = 1f)
        {
            if (!bodies[i].HasRotationLimit())
            {
                return;
            }

            int parentId = bodies[i].parentIndex;

            if (parentId < 0)
            {
                return;
            }

            if (bias == -1)
            {
                return;
            }

            System.Numerics.Quaternion local = System.Numerics.Quaternion.Inverse(bodies[parentId].rotation) * bodies[i].rotation;

            System.Numerics.Quaternion limit = bodies[i].SolveLimit(local);

            System.Numerics.Quaternion global = bodies[parentId].rotation * limit;

            if (bias == 1f)
            {
                bodies[i].rotation = global;
            }
            else
            {
                if (bodies[parentId].childcount == 1)
                {
                    System.Numerics.Quaternion torqueValue = global * System.Numerics.Quaternion.Inverse(bodies[i].rotation);

                    bodies[parentId].rotation = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.Inverse(torqueValue) * bodies[parentId].rotation);

                }
            }
        }

        /// <summary>
        /// Moves and turns a body with two or more children so that its attachment points follow
        /// where those children have moved, averaging the per-child rotations and translations;
        /// bodies with zero or one child are left unchanged.
        /// </summary>
        private static void ChildPullBody(KinematicJoint[] bodies, int i)
        {
            ref KinematicJoint body = ref bodies[i];

            int childcount = body.childcount;

            // The root without a position target uses the paired mode, which aligns the span
            // between two children's attachment points with the span between their actual
            // positions instead of aiming from the body's own position.
            bool hipsSolve = i == 0 && !body.solvePosition;

            if (childcount > 1)
            {
                int childstart = body.childindex;
                System.Numerics.Quaternion torque = System.Numerics.Quaternion.Identity;
                System.Numerics.Vector3 pos = System.Numerics.Vector3.Zero;

                if (hipsSolve)
                {
                    for (int c = 0; c < childcount; c++)
                    {
                        // Each child is paired with the next one, wrapping at the end: with three
                        // children the pairs are (0,1), (1,2) and (2,0).
                        int d = c + 1;
                        if (d > childcount - 1) d = 0;
                        ref var child0 = ref bodies[childstart + c];
                        ref var child1 = ref bodies[childstart + d];

                        System.Numerics.Vector3 child1localpos = child1.localPosition;

                        System.Numerics.Vector3 child1lockedpos = child1.position;

                        System.Numerics.Vector3 child0targetpos =
                            body.position + body.rotation.MultiplyWithVector(child1localpos);

                        System.Numerics.Vector3 child0pos =
                            body.position + body.rotation.MultiplyWithVector(child0.localPosition);

                        // Direction from child1's attachment point to child0's, compared with the
                        // direction between their actual positions; the rotation between the two
                        // turns the body so the span across its children lines up.
                        System.Numerics.Vector3 localTargetDirection =  child0pos - child0targetpos;
                        System.Numerics.Vector3 targetDirection = ( child0.position - child1lockedpos);

                        System.Numerics.Quaternion localTargetRot =
                            localTargetDirection.FromToRotation(targetDirection);
                        // Only child0's offset feeds the translation, so each child contributes
                        // once over the loop.
                        System.Numerics.Vector3 translation = child0.position - child0pos;

                        torque = System.Numerics.Quaternion.Lerp(torque, localTargetRot, 1f / (c + 1));
                        pos += translation;
                    }

                }
                else
                {
                    for (int c = 0; c < childcount; c++)
                    {
                        ref var child1 = ref bodies[childstart + c];
                        System.Numerics.Vector3 child0targetpos = body.position +
                                                                  body.rotation.MultiplyWithVector(child1.localPosition);

                        // Direction from the body to where the child should attach, compared with
                        // the direction to where the child now is.
                        System.Numerics.Vector3 localTargetDirection = child0targetpos - body.position;
                        System.Numerics.Vector3 targetDirection = child1.position - body.position;

                        System.Numerics.Quaternion localTargetRot =
                            localTargetDirection.FromToRotation(targetDirection);
                        System.Numerics.Vector3 translation = child1.position - child0targetpos;

                        torque = System.Numerics.Quaternion.Lerp(torque, localTargetRot, 1f / (c + 1));
                        pos += translation;
                    }
                }

                // The blended quaternion is normalized, and the summed translation becomes a mean:
                // offsets of (0.2,0,0) and (0,0,0) move the body by (0.1,0,0).
                torque = System.Numerics.Quaternion.Normalize(torque);
                pos /= childcount;

                // The rotation is pre-multiplied in world space, and then the mean translation is
                // added.
                body.rotation = torque * body.rotation;
                body.position = pos + body.position;
            }


        }

        /// <summary>
        /// Works like ChildPullBody but for a whole spine group. It aims at the group's leaves, the
        /// first bodies outside the group, and measures each leaf's attachment point on that leaf's
        /// own parent. The resulting rotation is then carried to later group members. Nothing
        /// happens unless the group has at least two leaves.
        /// </summary>
        private static void ChildPullGroup(KinematicJoint[] bodies, int i)
        {
            ref KinematicJoint body = ref bodies[i];

            int[] spineEndIndicies = GetSpineGroupLeafs(bodies, i);
            int childcount = spineEndIndicies.Length;

            // The root uses the paired mode here regardless of solvePosition, unlike in
            // ChildPullBody.
            bool hipsSolve = i == 0;

            if (childcount > 1)
            {
                System.Numerics.Quaternion torque = System.Numerics.Quaternion.Identity;
                System.Numerics.Vector3 pos = System.Numerics.Vector3.Zero;


                if (hipsSolve)
                {
                    for (int c = 0; c < childcount; c++)
                    {
                        int d = c + 1;
                        if (d > childcount - 1) d = 0;
                        ref var child0 = ref bodies[spineEndIndicies[c]];
                        ref var child1 = ref bodies[spineEndIndicies[d]];

                        ref var parent0 = ref bodies[child0.parentIndex];
                        ref var parent1 = ref bodies[child1.parentIndex];

                        System.Numerics.Vector3 parentlocalattach = child1.localPosition;
                        System.Numerics.Vector3 parentattach = parent1.position;

                        System.Numerics.Vector3 parentattachedpos = parent1.position + parent1.rotation.MultiplyWithVector(parentlocalattach);

                        System.Numerics.Vector3 attach = parent0.position + parent0.rotation.MultiplyWithVector(child0.localPosition);

                        // Compares the span from child1's attachment point to child0's with the
                        // span from child1's parent to child0's actual position.
                        System.Numerics.Vector3 localtargetdirection = attach - parentattachedpos;
                        System.Numerics.Vector3 targetdirection = child0.position - parentattach;

                        System.Numerics.Quaternion loctargetr = localtargetdirection.FromToRotation(targetdirection);
                        System.Numerics.Vector3 transl = child0.position - attach;

                        torque = System.Numerics.Quaternion.Lerp(torque, loctargetr, 1f / (c + 1));
                        pos += transl;
                    }

                    torque = System.Numerics.Quaternion.Normalize(torque);
                    pos /= childcount;

                    body.rotation = torque * body.rotation;
                    body.position = pos + body.position;

                }
                else
                {
                    for (int c = 0; c < childcount; c++)
                    {
                        ref KinematicJoint child =  ref bodies[spineEndIndicies[c]];
                        ref var parent = ref bodies[child.parentIndex];

                        System.Numerics.Vector3 attach = parent.position + parent.rotation.MultiplyWithVector(child.localPosition);
                        
                        // Direction from the group's base to each leaf's attachment point,
                        // compared with the direction to the leaf's actual position.
                        System.Numerics.Vector3 localtargetdirection = attach - body.position;
                        System.Numerics.Vector3 targetdirection = child.position - body.position;

                        System.Numerics.Quaternion loctargetr = localtargetdirection.FromToRotation(targetdirection);
                        
                        System.Numerics.Vector3 transl = child.position - attach;
                        torque = System.Numerics.Quaternion.Lerp(torque, loctargetr, 1f / (c + 1));
                        pos += transl;
                    }

                    ref var parentbody = ref bodies[body.parentIndex];
                    torque = System.Numerics.Quaternion.Normalize(torque);
                    pos /= childcount;

                    body.rotation = torque * body.rotation;
                    body.position = pos + body.position;
                }

                // Every body after index i in this group gets the same rotation and is re-attached
                // to its parent; ascending order means a member's parent is already updated when
                // the member is placed.
                byte spineGroup = body.SpineGroup;

                int i0 = i + 1;
                for (int x = i0; x < bodies.Length; x++)
                {
                    ref KinematicJoint joint = ref bodies[x];

                    if (bodies[x].SpineGroup == spineGroup)
                    {
                        joint.rotation = torque * joint.rotation;
                        ref KinematicJoint j = ref bodies[joint.parentIndex];
                        joint.position = j.position + j.rotation.MultiplyWithVector(joint.localPosition);
                    }
                }
            }

        }

        /// <summary>
        /// Collects a chain of SpineJoint bodies around index. It walks up through spine ancestors,
        /// stopping before index 0, reverses them into root-first order, and then walks down by
        /// following spine children. position is the starting joint's place in the list, or -1 when
        /// that joint was not added. Example: spine joints 3, 4 and 5, with spine child 6 and a
        /// start at 5, give [3,4,5,6] and position 2.
        /// </summary>
        private static int[] GetSpineIndiciesAndPosition(KinematicJoint[] bodies, int index, out int position)
        {
            List<int> hierarchy = new List<int>();

            int i = index;
            while (i > 0 && bodies[i].SpineJoint)
            {
                hierarchy.Add(i);
                i = bodies[i].parentIndex;
            }

            hierarchy.Reverse();

            position = hierarchy.Count - 1;

            int j = index;
            if (bodies[index].childcount > 0)
            {

                bool move = true;

                while (move)
                {
                    move = false;
                    int jstart = bodies[j].childindex;
                    // When several children are spine joints, all of them are appended and the
                    // walk continues from the last one.
                    for (int c = 0; c < bodies[j].childcount; c++)
                    {
                        if (bodies[jstart + c].SpineJoint)
                        {
                            j = jstart + c;
                            hierarchy.Add(j);
                            move = true;
                        }
                    }
                }
            }

            return hierarchy.ToArray();
        }

        /// <summary>
        /// Returns, in index order, every non-root body outside the given body's SpineGroup whose
        /// parent is inside it, meaning the first joints that hang off the group; the whole array
        /// is scanned.
        /// </summary>
        private static int[] GetSpineGroupLeafs(KinematicJoint[] bodies, int index)
        {
            ref var body = ref bodies[index];
            byte spineGroup = body.SpineGroup;

            List<int> rtn = new List<int>();

            int i0 = 0;

            for (int i = i0; i < bodies.Length; i++)
            {
                if (bodies[i].SpineGroup != spineGroup)
                {
                    if (bodies[i].parentIndex < 0)
                        continue;

                    if (bodies[bodies[i].parentIndex].SpineGroup == spineGroup)
                    {
                        rtn.Add(i);
                    }
                }
            }

            return rtn.ToArray();
        }

        /// <summary>
        /// Apply forward reaching IK from end effectors to root body
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="parameters"></param> 
        public static void IK_ForwardReaching(KinematicJoint[] bodies, KinematicParameters parameters)
        {
            bool doRotationLimits = parameters.UseRotationLimits;

            // Descending order visits children before parents, because every child has a higher
            // index, so each body sees its children's already-updated positions.
            for (int i = bodies.Length - 1; i >= 0; i--)
            {

                ref var body = ref bodies[i];
                if (body.SpineJoint)
                {
                    // Only a group's base, a spine joint that is the root or whose parent belongs
                    // to another group, runs ChildPullGroup; the other members are moved by that
                    // call and skipped here.
                    if (body.parentIndex < 0 || !(bodies[body.parentIndex].SpineGroup == body.SpineGroup) )
                    {
                        ChildPullGroup(bodies, i);
                    }
                   
                }
                else
                {

                    if (body.solvePosition)
                    {
                        body.position = body.targetPosition;
                    }

                    // With a single child, the body turns so its child attachment points at the
                    // child's current position, then slides along that line to sit the child's
                    // rest distance away. Example: a child at (0,2,0), a body at (0,0,0) and
                    // LocalPositionMagnitude 1 put the body at (0,1,0).
                    if (body.childcount == 1)
                    {
                        ref KinematicJoint child = ref bodies[body.childindex];

                        System.Numerics.Vector3 childposition = child.position;
                        System.Numerics.Vector3 localAttach = body.rotation.MultiplyWithVector(child.localPosition);
                        System.Numerics.Vector3 targetDirection = childposition - body.position;
                        System.Numerics.Quaternion localTargetRotation = localAttach.FromToRotation(targetDirection);

                        System.Numerics.Quaternion rotation = System.Numerics.Quaternion.Normalize(localTargetRotation * body.rotation);

                        // Limits apply here only when the parent is not index 0 and has just this
                        // one child, because the clipped part of the rotation is pushed onto that
                        // parent.
                        bool useLimitInChain = doRotationLimits && body.parentIndex > 0 &&
                                               bodies[body.parentIndex].childcount == 1;

                        if (useLimitInChain)
                        {
                            ref KinematicJoint parent = ref bodies[body.parentIndex];
                            System.Numerics.Quaternion limited = LimitRotation(ref body,ref parent,rotation);
                            // delta is the correction the limit applied; turning the parent by its
                            // inverse passes the clipped rotation up the chain.
                            System.Numerics.Quaternion delta = limited * System.Numerics.Quaternion.Inverse(rotation);
                            rotation = limited;
                            parent.rotation = (System.Numerics.Quaternion.Inverse(delta)) * parent.rotation;
                        }

                        body.rotation = rotation;
                        body.position = childposition - System.Numerics.Vector3.Normalize(targetDirection) * child.LocalPositionMagnitude;

                    }
                    else if (body.childcount > 1) //multilink connected to back
                    {
                        ChildPullBody(bodies, i);
                    }

                    // Each non-spine body counts as one debug step.
                    if (BreakStep())
                        return;
                }

            }
        }

        /// <summary>
        /// Clamps a world rotation through the body's limit: it converts the rotation into parent
        /// space, applies SolveLimit, converts back and normalizes.
        /// </summary>
        private static System.Numerics.Quaternion LimitRotation(ref KinematicJoint body, ref KinematicJoint parent, System.Numerics.Quaternion newRotation)
        {
            var local = parent.rotation.Invert() * newRotation;
            local = body.SolveLimit(local);
            newRotation = System.Numerics.Quaternion.Normalize(parent.rotation * local);

            return newRotation;
        }

        private static void IK_BackwardReaching(KinematicJoint[] bodies, KinematicParameters parameters)
        {
            bool doRotationLimits = parameters.UseRotationLimits;

            ref KinematicJoint root = ref bodies[0];

            // The root is pinned to its position and rotation targets before anything is attached
            // to it.
            if (root.solvePosition)
            {
                root.position = root.targetPosition;
            }

            if (root.solveRotation)
            {
                root.rotation = root.targetRotation;
            }

            // Ascending order places each parent before its children, so every body attaches to a
            // parent already updated in this pass, while child positions still hold the
            // forward-pass result that the rotations aim at.
            for (int i = 1; i < bodies.Length; i++)
            {
                ref var body = ref bodies[i];

                ref KinematicJoint parent = ref bodies[body.parentIndex];

                System.Numerics.Vector3 newPosition;
                if (body.solvePosition)
                {
                    newPosition = body.targetPosition;
                }
                else
                {
                    // Without a target, the body is re-attached at its rest offset from the
                    // parent.
                    newPosition = parent.position + parent.rotation.MultiplyWithVector(body.localPosition);
                }

                if (body.childcount == 0)
                {
                    if (body.solveRotation)
                    {
                        body.rotation = body.targetRotation;
                    }
                    else
                    {
                        // A leaf without a rotation target keeps its rest rotation relative to its
                        // parent.
                        body.rotation = parent.rotation * body.localRotation;
                    }
                }
                else if (!body.SpineJoint)
                {
                    // Spine joints with children keep their rotation here; other bodies average
                    // the rotations that aim each child's attachment point at that child's
                    // position, measured from newPosition.
                    System.Numerics.Quaternion rotation = System.Numerics.Quaternion.Identity;

                    for (int n = 0; n < body.childcount; n++)
                    {

                        ref KinematicJoint child = ref bodies[body.childindex + n];

                        System.Numerics.Vector3 localAttach = body.rotation.MultiplyWithVector(child.localPosition);

                        System.Numerics.Vector3 targetDirection = child.position - newPosition;

                        System.Numerics.Quaternion rot = localAttach.FromToRotation(targetDirection) * body.rotation;

                        rotation = System.Numerics.Quaternion.Lerp(rotation, rot, 1f / (n + 1));

                    }

                    rotation = System.Numerics.Quaternion.Normalize(rotation);

                    bool useLimitInChain = doRotationLimits;

                    if (useLimitInChain && body.HasRotationLimit())
                    {
                        rotation = LimitRotation(ref body, ref parent, rotation);
                    }

                    // Stiffness blends the result toward the rest rotation parent.rotation *
                    // localRotation; a Stiffness of 0.25 keeps three quarters of the aimed
                    // rotation.
                    if (body.Stiffness > 0f && parameters.doJointStiffness)
                    {
                        System.Numerics.Quaternion h = parent.rotation * body.localRotation;
                        body.rotation = System.Numerics.Quaternion.Lerp(rotation, h, body.Stiffness);
                    }
                    else
                    {
                        body.rotation = rotation;
                    }
                }

                // The position is written last, because the aiming above measures from newPosition
                // while still using the previous rotation for the attachment offsets.
                body.position = newPosition;


                if (BreakStep())
                    return;

            }
        }

        /// <summary>
        /// Move all spine joints to their target positions
        /// </summary>
        /// <param name="indexOfLastSpineJoint"></param>
        private static void FABRIK_SpineGroupsSmoothing(KinematicJoint[] bodies, int indexOfLastSpineJoint)
        {
            if (BreakStep())
                return;

            int[] spine = GetSpineIndiciesAndPosition(bodies, indexOfLastSpineJoint, out int spinePosition);

            // The spine list always holds at least the starting joint, so this never returns
            // early. The midpoint index (Length/2)-1 is clamped to 0 when the list has a single joint.
            if (spine.Length == 0)
                return;

            int parentId = bodies[spine[0]].parentIndex;

            int lastId = spine[spine.Length - 1];
            // Middle joint used as an anchor: for four joints (4/2)-1 = 1 picks the second one,
            // and for a single joint the index clamps to 0.
            int midId = spine[Math.Max(0, (spine.Length / 2) - 1)];

            System.Numerics.Quaternion rotationTarget = bodies[lastId].rotation;
            // The start rotation is the parent's rotation with the first joint's referenceRotation
            // removed; the end rotation is the last joint's current rotation.
            System.Numerics.Quaternion rotationSource = bodies[parentId].rotation *
                            System.Numerics.Quaternion.Inverse(bodies[spine[0]].referenceRotation);

            System.Numerics.Vector3 positionOld = bodies[midId].position;

            for (int i = 0; i < spine.Length; i++)
            {
                ref var spinebody = ref bodies[spine[i]];

                if (i < spine.Length)
                {
                    // Weights run (i+1)/n, so four joints get 0.25, 0.5, 0.75 and 1; the twist is
                    // spread evenly, and the last joint ends on rotationTarget.
                    float weight = ((1f / spine.Length) * (i + 1));
                    spinebody.rotation = System.Numerics.Quaternion.Lerp(rotationSource, rotationTarget, weight);
                }

                if (i < spine.Length)
                {
                    ref KinematicJoint parent = ref bodies[spinebody.parentIndex];
                    // Each joint is re-attached to its parent, which the previous iteration has
                    // already updated.
                    spinebody.position = parent.position + parent.rotation.MultiplyWithVector(spinebody.localPosition);
                }
            }

            System.Numerics.Vector3 positionNew = bodies[midId].position;

            // The spine's parent is shifted by the mid joint's displacement, and SolveHierarchy
            // then re-attaches every body from it, which brings the mid joint back near its
            // earlier position.
            bodies[parentId].position = bodies[parentId].position + ((positionOld - positionNew));

            SolveHierarchy(bodies);


        }

        /// <summary>
        /// Calculate local pivot position from bone childs
        /// </summary>
        /// <param name="bodies"></param>
        private static void CalculatePivots(KinematicJoint[] bodies)
        {
            // For a body with more than one child, localPivot becomes the mean of its own origin,
            // which is zero in local space, and its children's local positions. Children at
            // (1,0,0) and (-1,0,2) sum to (0,0,2), and dividing by 3 gives (0,0,0.667). Bodies
            // with one child or none keep their existing localPivot.
            for (int i = 0; i < bodies.Length; i++)
            {
                System.Numerics.Vector3 t = System.Numerics.Vector3.Zero;
                int childs = bodies[i].childcount;
                for (int c = 0; c < childs; c++)
                {
                    
                    t += bodies[bodies[i].childindex + c].localPosition;

                }

                if(childs > 1) 
                    bodies[i].localPivot = t / (childs + 1f); //account for self
                else if(childs > 2) 
                    bodies[i].localEndPosition = t / childs; 

            }
        }

        /// <summary>
        /// Get total error
        /// </summary>
        /// <param name="bodies"></param>
        /// <returns></returns>
        internal static float TotalError(KinematicJoint[] bodies)
        {
            // The largest per-body squared error is kept, not a sum, and its square root is
            // returned: squared errors of 0.04 and 0.09 yield 0.3. An empty array yields 0.
            float error = 0;

            for (int i = 0; i < bodies.Length; i++)
            {
                float err = bodies[i].ErrorSquared();
                if (err > error) error = err;
            }

            return (float)Math.Sqrt(error);
        }

        /// <summary>
        /// Solve Joint transform
        /// </summary>
        /// <param name="bodies"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static bool TryRunWithParameters(KinematicJoint[] bodies, KinematicParameters param)
        {

            // Fewer than three bodies or null parameters return false without touching the bodies.
            if (!(bodies != null && bodies.Length > 2) || param == null)
                return false;

            // Children are first snapped onto their parents and pivots recomputed, so every pass
            // starts from a connected tree.
            SolveHierarchy(bodies);
            CalculatePivots(bodies);

            bool hierarchyresolved = false;

            // Spine smoothing starts from this index and is skipped when the array has no body
            // there.
            int indexOfLastSpineJoint = 6;

            SolverStep = 0;
            SolverBreak = param.DebugBreakStep > 0 ? param.DebugBreakStep : int.MaxValue;

            if (param.MaximumFabrikIterations > 0)
            {
                if (hierarchyresolved)
                    SolveHierarchy(bodies);
                hierarchyresolved = false;

                // Each iteration runs optional spine smoothing, the forward pass, the backward
                // pass and the error measure, then re-attaches all children. It runs
                // MaximumFabrikIterations times unless a debug break returns true early.
                for (int i = 0; i < param.MaximumFabrikIterations; i++)
                {
                    if (param.SmoothOutSpine && indexOfLastSpineJoint < bodies.Length)
                    {
                        FABRIK_SpineGroupsSmoothing(bodies, indexOfLastSpineJoint);
                    }

                    IK_ForwardReaching(bodies, param);

                    IK_BackwardReaching(bodies, param);

                    float iterationError = TotalError(bodies);
                    if (iterationError < param.FabrikErrorTolerance)
                    {
                    }
                    SolveHierarchy(bodies);
                    hierarchyresolved = true;
                    if (BreakStep())
                        return true;
                }
            }


            if (param.MaximumCCDIterations > 0)
            {

                // The dynamics averaging repeats until the largest error drops below
                // CCDErrorTolerance or the iteration count runs out.
                for (int i = 0; i < param.MaximumCCDIterations; i++)
                {
                    DynamicsSolve(bodies);
                    if (TotalError(bodies) < param.CCDErrorTolerance)
                    {
                        break;
                    }
                }
                hierarchyresolved = true;
            }

            // A final re-attachment runs whenever either stage ran.
            if (hierarchyresolved)
                SolveHierarchy(bodies);

            return true;
        }


        /// <summary>
        /// Climbs from index's parent by parentDepth more levels, never going past index 0. It then
        /// turns that ancestor's subtree so that the direction from the ancestor to the end joint
        /// points at target. Example: parents 5→4→3 with parentDepth 2 select 3. Returns false for
        /// an out-of-range index or for the root.
        /// </summary>
        public static bool TryPreAimChain(KinematicJoint[] bodies, int index, System.Numerics.Vector3 target, int parentDepth = 2)
        {
            if (index < 0 || index >= bodies.Length)
                return false;

            int parentIndex = bodies[index].parentIndex;

            for (int i = 0; i < parentDepth; i++)
            {
                // Stopping at index 0 means a chain that reaches the root stays there instead of
                // moving to -1.
                if (parentIndex > 0)
                {
                    parentIndex = bodies[parentIndex].parentIndex;
                }
            }

            if (parentIndex < 0)
            {
                return false;
            }

            System.Numerics.Vector3 parentPosition = bodies[parentIndex].position;
            System.Numerics.Vector3 position = bodies[index].position;

            var rot = Vector3Extensions.FromToRotation(position - parentPosition, target - parentPosition);

            RotateChain(bodies, parentIndex, rot);

            return true;
        }


        /// <summary>
        /// Bends a two-segment chain formed by the grandparent, parent and index joints, treated as
        /// upper arm, lower arm and hand. The elbow angle is changed in the plane of the target
        /// direction and pole, which is given in the upper arm's frame. TryPreAimChain with depth 1
        /// then swings the upper arm's subtree toward target. Returns unchanged when the joint
        /// lacks a parent or grandparent.
        /// </summary>
        public static void LimpSolve(KinematicJoint[] bodies, int index, System.Numerics.Vector3 target, System.Numerics.Vector3 pole)
        {
            ref var hand = ref bodies[index];

            if (hand.parentIndex < 0)
                return;

            ref var lowerarm = ref bodies[hand.parentIndex];

            if (lowerarm.parentIndex < 0)
                return;

            ref var upperarm = ref bodies[lowerarm.parentIndex];

            //calculate base plane rotation
            pole = upperarm.rotation.MultiplyWithVector(pole);

            System.Numerics.Vector3 AB = lowerarm.position - upperarm.position;
            System.Numerics.Vector3 ABArm = hand.position - lowerarm.position;

            System.Numerics.Vector3 AC = target - upperarm.position;

            // Normal of the bend plane; both segments are projected onto it so that angles are
            // measured within that plane.
            System.Numerics.Vector3 normal = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(AC, pole));

            AB = AB.ProjectOnPlane(normal);
            ABArm = ABArm.ProjectOnPlane(normal);

            // Current bend in degrees: a straight arm gives an Angle of 180 and so a baseAngle of
            // 0.
            float baseAngle = 180f - Vector3Extensions.Angle(AB, -ABArm);

            float aR = (AB.Magnitude());
            float bR = (ABArm.Magnitude());
            float cT = (AC.Magnitude());

            // angleC comes from the triangle helper applied to the target distance and the upper
            // and lower lengths; delta is how far the current bend differs from it.
            float angleC = 180f - Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.KinematicStatic.TrianglesFromLengths(cT, aR, bR).X;

            float delta = baseAngle - angleC;

            // The lower arm turns by -delta degrees about the plane normal.
            System.Numerics.Quaternion rotation = NumericsExtension.AngleAxis(-delta, normal);
            lowerarm.rotation = rotation * lowerarm.rotation;

            //attach wrist to new pos
            hand.position = lowerarm.position + lowerarm.rotation.MultiplyWithVector(hand.localPosition);

            //rotate arm for relaxation of compressed components

            TryPreAimChain(bodies, index, target, 1);
        }

        /// <summary>
        /// Pre-multiplies rotate onto the body and, recursively, onto its subtree, placing each
        /// child at its localPosition from the already-rotated parent. The body's own position does
        /// not move, so the subtree pivots around it, and any earlier stretch between links is
        /// discarded.
        /// </summary>
        public static void RotateChain(KinematicJoint[] bodies, int index, System.Numerics.Quaternion rotate)
        {
            bodies[index].rotation = rotate * bodies[index].rotation;

            for (int c = 0; c < bodies[index].childcount; c++)
            {
                int child = bodies[index].childindex + c;

                bodies[child].position = bodies[index].position +
                                         bodies[index].rotation.MultiplyWithVector(bodies[child].localPosition);

                RotateChain(bodies, child, rotate);
            }
        }

        /// <summary>
        /// Increments SolverStep on every call and reports whether it has passed SolverBreak; with
        /// SolverBreak at 3, the fourth call is the first to return true.
        /// </summary>
        private static bool BreakStep()
        {
            SolverStep++;
            return SolverStep > SolverBreak;
        }
    }
}
