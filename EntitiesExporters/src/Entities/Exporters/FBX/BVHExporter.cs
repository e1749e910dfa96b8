/*
 * Writes a skeleton and its animation as a BVH text file. The HIERARCHY section is built from the
 * entity tree when the file is saved, and it is followed by a MOTION section that was built up
 * frame by frame in _motionBuilder beforehand. The hierarchy walk, the rest-rotation walk and the
 * motion walk share the same rules: mesh entities are skipped, and an entity without a mapped name
 * collapses into its first child. This lets the channels declared per joint line up with the
 * values on every frame line. For humanoids the hip becomes the root, the skeleton is first posed
 * from the export options, and X is negated throughout to mirror the data.
 */
using Entities.Components;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntityMathematics.Extensions;
using EntityMathematics;
using EntityTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

using Entities.Enumerators.Hierarchy;

namespace Entities.Exporters.FBX
{
    public class BVHExporter : ExporterBase
    {
        public const float SPACE_SCALE = 1f;

        /// <summary>
        /// Each row lists axis indices (0 = X, 1 = Y, 2 = Z) in channel order for the RotationOrder
        /// member at the same position; for example YZX, index 3, gives {1, 2, 0}. The same row
        /// picks both the channel names in the hierarchy and the rotation values in each frame, so
        /// the two stay in the same order.
        /// </summary>
        private static readonly int[][] s_rotationOrderMapping =
        {
            new int[]{0, 1, 2},
            new int[]{0, 2, 1},
            new int[]{1, 0, 2},
            new int[]{1, 2 ,0},
            new int[]{2, 1, 0},
            new int[]{2, 0, 1}
        };

        /// <summary>
        /// Indexed by axis through a row of s_rotationOrderMapping, never by RotationOrder
        /// directly.
        /// </summary>
        private static readonly string[] s_rotationOrderNames =
        {
            "Xrotation",
            "Yrotation",
            "Zrotation"
        };

        /// <summary>
        /// Member order must match the rows of s_rotationOrderMapping, because the member cast to
        /// int is the row index.
        /// </summary>
        private enum RotationOrder
        {
            XYZ,
            XZY,
            YXZ,
            YZX,
            ZYX,
            ZXY,
        }

        /// <summary>
        /// Motion text built up across AnimationPrepare, AddTransformReferencePose and AddFrame;
        /// WriteBVH appends it as it stands after the hierarchy, so it has to be complete before
        /// SaveToFile runs.
        /// </summary>
        private StringBuilder _motionBuilder;
        /// <summary>
        /// World rotations of the written joints keyed by entity guid, captured once while the
        /// skeleton is posed by the first AnimationBegin; filled only when pre-rotations are on.
        /// The second dictionary caches their inverses so frames don't re-invert them.
        /// </summary>
        private Dictionary<Guid, System.Numerics.Quaternion> _modelRestRotations;
        private Dictionary<Guid, System.Numerics.Quaternion> _modelRestRotationsInv;

        /// <summary>
        /// MakeEndSite compares against this to give the head's end site a longer offset.
        /// </summary>
        private Guid _headEntityGuid;

        private readonly RotationOrder _globalRotationOrder = RotationOrder.XYZ;
        /// <summary>
        /// Switches offsets from local positions to world-space deltas and frame rotations from
        /// local to rest-relative ones.
        /// </summary>
        private bool _usePreRotations;

        /// <summary>
        /// Pose applied to the humanoid by every PrepareReferencePoseAndGetRootEntity call;
        /// AddTransformReferencePose switches it between the rest and reference poses.
        /// </summary>
        private ExportSkeletonPose _skeletonPose;

        public BVHExporter(Serilog.ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Clearing the rest-rotation dictionaries matters: AnimationBegin captures rotations only
        /// while they are empty, so entries from a previous export would otherwise be reused.
        /// </summary>
        protected override void InitializeExport(Persistence.World world)
        {
            base.InitializeExport(world);
            _motionBuilder = new StringBuilder();
            _modelRestRotations = new Dictionary<Guid, System.Numerics.Quaternion>();
            _modelRestRotationsInv = new Dictionary<Guid, System.Numerics.Quaternion>();
            _headEntityGuid = Guid.Empty;

            _usePreRotations = ExportOptionsHelper.UsePreRotations(ExportTask.Options);
        }

        protected override string GetFileExtension() => ".bvh";

        protected override void SaveToFile(string filePath)
        {
            if (ExportTask.EntityGuidsToExport == null)
            {
                throw new NullReferenceException(nameof(ExportTask.EntityGuidsToExport));
            }

            foreach (Entity rootEntity in new AllEntitiesWithIdsInWorldEnumerable(worldToExport, ExportTask.EntityGuidsToExport))
            {
                // An export root with no children has no skeleton to write, so it is rejected
                // along with a missing one.
                GetExportRootEntity(out Entity output, rootEntity, 0);

                if (output == null || output.childCount == 0)
                {
                    throw new ArgumentException("Entity for BVH export is not found");
                }

                WriteBVH(filePath, output);
            }
        }

        /// <summary>
        /// Poses the humanoid found under the entity's root into _skeletonPose and returns the BVH
        /// root: the hip for a humanoid, otherwise the first child, or null when the entity has no
        /// children. With the Biped preset, a definition step only zeroes finger rotations, while
        /// any other call makes a full biped T-pose.
        /// </summary>
        private Entity PrepareReferencePoseAndGetRootEntity(Entity entity, ExportSkeletonPreset skeletonPreset, bool isDefinitionStep = false)
        {
            if (entity.childCount == 0) return null;

            var componentRoot = entity.children[0];
            HumanoidComponent humanCmp = entity.root.GetComponentInChildren<HumanoidComponent>();

            if (humanCmp != null)
            {
                PutSkeletonInATargetPose(humanCmp, _skeletonPose);

                if (skeletonPreset == ExportSkeletonPreset.Biped)
                {
                    if (!isDefinitionStep)
                    {
                        humanCmp.MakeABipedTPose();
                    } else
                    {
                        humanCmp.ZeroRotationsOnFingers();
                    }

                }

                componentRoot = humanCmp.hip.entity;
                // Guid.Empty when there is no head entity, so no end site gets the head
                // multiplier.
                _headEntityGuid = humanCmp.head.entity?.guid ?? Guid.Empty;
            }

            return componentRoot;
        }

        private void WriteBVH(string fileName, Entity entity)
        {
            if (entity.childCount == 0) return;
            // Re-poses with the current _skeletonPose before reading offsets, so the hierarchy
            // does not reflect whatever pose the last recorded frame left.
            Entity componentRoot = PrepareReferencePoseAndGetRootEntity(entity, ExportTask.Options.SkeletonPreset, isDefinitionStep: true);

            var builder = new StringBuilder();

            builder
                .AppendLine("HIERARCHY")
                .AppendLine("ROOT " + GetMappedEntityName(componentRoot))
                .AppendLine("{");

            // With pre-rotations the root offset is its world position, and that value is passed
            // down so child offsets become world deltas from it; otherwise the local position is
            // used.
            var rootPosition = _usePreRotations
                ? componentRoot.transform.position
                : componentRoot.transform.localPosition;

            var order = _globalRotationOrder;

            int rotOrderIndex = (int)order;

            // Offsets are scaled by 100 with X negated; a position of (0.1, 0.9, 0) is written as
            // "OFFSET -10.0000 90.0000 0.0000".
            float mult = 100;

            Make3Values(builder, "  OFFSET ", -rootPosition.X * mult, rootPosition.Y * mult, rootPosition.Z * mult);
            // Only the root declares six channels, three translation then three rotation, matching
            // what WriteNodeTransform writes when useTranslation is true.
            builder
                .AppendLine()
                .Append("  CHANNELS 6 Xposition Yposition Zposition")
                .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][0]])
                .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][1]])
                .AppendLine(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][2]]);

            foreach (Entity child in componentRoot.children)
            {
                WriteHierarchyNodeRecursive(builder, componentRoot, child, rootPosition, 2);
            }

            // AnimationPrepare leaves the "Frame Time" line without a line break and each frame
            // starts with its own AppendLine, so the appended text forms whole lines.
            builder
                .AppendLine("}")
                .Append(_motionBuilder.ToString());

            File.WriteAllText(fileName, builder.ToString());
        }

        /// <summary>
        /// An entity without a mapped name writes no block: its first child takes its place under
        /// the same parent and indentation, and its other children are dropped. A leaf like that
        /// becomes an End Site of the parent instead. rootPosition is the world position of the
        /// nearest written ancestor and matters only with pre-rotations.
        /// </summary>
        private void WriteHierarchyNodeRecursive(StringBuilder builder, Entity parentEntity, Entity entity, Vector3 rootPosition, int offsetLevel)
        {

            if (entity.GetComponentWithInterface<IMeshComponent>() != null) return;

            // The mapped name, not entity.name, becomes the joint name.
            if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out var name))
            {
                if (entity.childCount > 0)
                {
                    WriteHierarchyNodeRecursive(builder, parentEntity, entity.children[0], rootPosition, offsetLevel);
                } else
                {
                    MakeEndSite(builder, entity, rootPosition, offsetLevel);
                }
                return;
            }

            MakeTab(builder, offsetLevel);
            builder.AppendLine("JOINT " + name);
            MakeTab(builder, offsetLevel);
            builder.AppendLine("{");

            // With pre-rotations this is the world delta from the nearest written joint, so
            // collapsed entities in between still count toward the offset; otherwise it is the
            // entity's own local position.
            Vector3 position = _usePreRotations
                ? entity.transform.position - rootPosition
                : entity.transform.localPosition;

            var order = _globalRotationOrder;
            int rotOrderIndex = (int)order;

            MakeTab(builder, offsetLevel + 2);

            float mult = 100;

            Make3Values(builder, "OFFSET ", -position.X * mult, position.Y * mult, position.Z * mult);
            builder.AppendLine();
            MakeTab(builder, offsetLevel + 2);
            builder
                .Append("CHANNELS 3")
                .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][0]])
                .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][1]])
                .AppendLine(" " + s_rotationOrderNames[s_rotationOrderMapping[rotOrderIndex][2]]);

            if (entity.childCount > 0)
            {
                foreach (Entity child in entity.children)
                {
                    // The child measures its offset from this joint's world position.
                    WriteHierarchyNodeRecursive(builder, entity, child, entity.transform.position, offsetLevel + 2);
                }
            } else
            {
                // BVH requires an End Site under every childless joint; it is indented one level
                // deeper than the joint's channels.
                MakeEndSite(builder, entity, rootPosition, offsetLevel + 2);
            }

            MakeTab(builder, offsetLevel);
            builder.AppendLine("}");
        }

        /// <summary>
        /// BVH requirement
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="entity"></param>
        /// <param name="offsetLevel"></param>
        private void MakeEndSite(StringBuilder builder, Entity entity, Vector3 rootPosition, int offsetLevel)
        {
            Vector3 position = _usePreRotations
                ? entity.transform.position - rootPosition
                : entity.transform.localPosition;

            // The End Site reuses the joint's own offset, scaled by 2 for the head and 0.5
            // otherwise; a head at local Y 0.1 gets a Y offset of 20.0000 (2 × 100 × 0.1), and a
            // tip at X 0.04 gets X -2.0000.
            float multiplier = (entity.guid == _headEntityGuid) ? 2f : 0.5f;

            MakeTab(builder, offsetLevel);
            builder.AppendLine("End Site");
            MakeTab(builder, offsetLevel);
            builder.AppendLine("{");
            MakeTab(builder, offsetLevel + 2);
            float mult = 100;
            Make3Values(builder, "OFFSET ", multiplier * mult * -position.X, multiplier * mult * position.Y, multiplier * mult * position.Z);
            builder.AppendLine();
            MakeTab(builder, offsetLevel);
            builder.AppendLine("}");
        }

        /// <summary>
        /// Adding three values from one separated by space
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="prefix"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        private void Make3Values(StringBuilder builder, string prefix, float x, float y, float z)
        {
            // Formatting is invariant with four decimals and no trailing space, for example (1.5,
            // -2, 0) gives "1.5000 -2.0000 0.0000"; callers add any separator.
            builder
                .Append(prefix)
                .Append(x.ToString("0.0000", CultureInfo.InvariantCulture))
                .Append(" ")
                .Append(y.ToString("0.0000", CultureInfo.InvariantCulture))
                .Append(" ")
                .Append(z.ToString("0.0000", CultureInfo.InvariantCulture));
        }

        private void MakeTab(StringBuilder builder, int offsetLevel)
        {
            // Indents with offsetLevel spaces, not tab characters; callers step by 2 per nesting
            // level.
            char[] tabs = new char[offsetLevel];
            for (int i = 0; i < offsetLevel; i++)
                tabs[i] = ' ';

            builder.Append(tabs);
        }

        /// <summary>
        /// The first AnimationBegin, in the rest pose, captures rest rotations while none exist.
        /// The second poses the skeleton into the reference pose. AddFrame records that posed state
        /// because it reads transforms without re-posing, and the switch back to RestPose only
        /// affects later posing, such as WriteBVH's.
        /// </summary>
        protected override void AddTransformReferencePose(Entity rootEntity, EntityTypes.Time zeroTime)
        {
            _skeletonPose = ExportTask.Options.RestPose;

            AnimationBegin(rootEntity, 0);

            _skeletonPose = ExportTask.Options.ReferencePose;

            AnimationBegin(rootEntity, 0);

            _skeletonPose = ExportTask.Options.RestPose;

            AddFrame(rootEntity, zeroTime.GetSeconds(), 0);

        }

        /// <summary>
        /// Saving, clearing and re-appending puts the MOTION header in front of frames already
        /// buffered, such as the reference frame. numberOfFrames is written as passed.
        /// </summary>
        protected override void AnimationPrepare(int startFrame, int numberOfFrames, TimeFrameRate frameRate)
        {
            var copy = _motionBuilder.ToString();
            _motionBuilder.Clear();

            _motionBuilder
            .AppendLine("MOTION")
            .AppendLine($"Frames: {numberOfFrames}")
            .Append("Frame Time: ")
            .Append(frameRate.invRate.ToString("0.000000", CultureInfo.InvariantCulture));

            if (copy.Length > 0)
            {
                _motionBuilder.Append(copy);
            }
        }

        /// <summary>
        /// Always re-poses the skeleton, even when the root has no mapped name. Rest rotations are
        /// stored only while the dictionaries are empty; without pre-rotations nothing is stored,
        /// so every call stays a definition step.
        /// </summary>
        protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
        {
            if (rootEntity.childCount == 0) return;

            Entity componentRoot = PrepareReferencePoseAndGetRootEntity(rootEntity, ExportTask.Options.SkeletonPreset, _modelRestRotations.Count == 0);

            if (!TryGetEntityMappedNameOrDefault(componentRoot, componentRoot.name, out var name)) return;

            // Capture happens once; repeating it would hit duplicate keys in Dictionary.Add.
            if (_modelRestRotations.Count > 0) return;

            AddEntityToPreRotations(componentRoot);
            foreach (Entity child in componentRoot.children)
            {
                AddPreRotationRecursive(child);
            }

        }

        private void AddEntityToPreRotations(Entity entity)
        {
            if (_usePreRotations)
            {
                _modelRestRotations.Add(entity.guid, entity.transform.rotation);
                _modelRestRotationsInv.Add(entity.guid, entity.transform.rotation.Invert());
            }
        }

        /// <summary>
        /// Uses the same skip and collapse rules as the hierarchy and motion walks, so each joint
        /// WriteNodeTransform looks up has an entry; a missing one would make the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private void AddPreRotationRecursive(Entity entity)
        {
            if (entity.GetComponentWithInterface<IMeshComponent>() != null) return;

            if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out var name))
            {
                if (entity.childCount > 0)
                {
                    AddPreRotationRecursive(entity.children[0]);
                }
                return;
            }

            AddEntityToPreRotations(entity);

            foreach (Entity child in entity.children)
            {
                AddPreRotationRecursive(child);
            }
        }


        /// <summary>
        /// Picks the hip the same way as PrepareReferencePoseAndGetRootEntity, but without posing,
        /// so the frame holds the current transforms.
        /// </summary>
        protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
        {
            if (rootEntity.childCount == 0) return;

            var firstChild = rootEntity.children[0];

            HumanoidComponent humanCmp = firstChild.root.GetComponentInChildren<HumanoidComponent>();
            if (humanCmp != null) firstChild = humanCmp.hip.entity;

            if (!TryGetEntityMappedNameOrDefault(firstChild, firstChild.name, out var name)) return;

            // Each frame starts on a new line, so the file ends on the last frame line that
            // GetWrittenChannels reads.
            _motionBuilder.AppendLine();

            WriteNodeTransform(_motionBuilder, null, firstChild, System.Numerics.Quaternion.Identity, true);

            foreach (Entity child in firstChild.children)
            {
                WriteMotionNodeRecursive(_motionBuilder, firstChild, child);
            }
        }

        /// <summary>
        /// parentEntity remains the nearest written joint across collapsed entities, so rotations
        /// are relative to the joint this one is nested under in the hierarchy.
        /// </summary>
        private void WriteMotionNodeRecursive(StringBuilder builder, Entity parentEntity, Entity entity)
        {
            if (entity.GetComponentWithInterface<IMeshComponent>() != null) return;

            if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out var name))
            {
                if (entity.childCount > 0)
                {
                    WriteMotionNodeRecursive(builder, parentEntity, entity.children[0]);
                }
                return;
            }

            System.Numerics.Quaternion parentRotationInv = parentEntity != null
                ? parentEntity.transform.modelRotation.Invert()
                : System.Numerics.Quaternion.Identity;

            WriteNodeTransform(_motionBuilder, parentEntity, entity, parentRotationInv, false);

            foreach (Entity child in entity.children)
            {
                WriteMotionNodeRecursive(builder, entity, child);
            }
        }

        /// <summary>
        /// With pre-rotations the rotation is the model rotation relative to the parent joint's,
        /// then put in rest terms: a skeleton still in its capture pose gives
        /// rest[p]·rest[p]⁻¹·rest[e]·rest[e]⁻¹ = identity, and the root gives model·rest⁻¹ =
        /// identity too.
        /// </summary>
        private void WriteNodeTransform(StringBuilder builder, Entity parentEntity, Entity entity, System.Numerics.Quaternion parentRotationInv, bool useTranslation)
        {
            if (useTranslation)
            {
                // The ×100 used for hierarchy offsets is not applied here; X is negated as in the
                // offsets.
                Vector3 position = entity.transform.localPosition;
                double[] positionDouble = FBXExporterHelper.PositionToDouble(position);

                Make3Values(builder, "", -1 * (float)positionDouble[0], (float)positionDouble[1], (float)positionDouble[2]);
                builder.Append(" ");
            }

            System.Numerics.Quaternion rotation = entity.transform.localRotation;

            if (_usePreRotations) 
            {
                if (parentEntity != null)
                {
                    rotation = _modelRestRotations[parentEntity.guid] * parentRotationInv * entity.transform.modelRotation * _modelRestRotationsInv[entity.guid];
                }
                else
                {
                    rotation = entity.transform.modelRotation * _modelRestRotationsInv[entity.guid];
                }
            }

            // Since q and −q are the same rotation, this equals (x, −y, −z, w), the rotation
            // reflected across the YZ plane to match the negated X offsets.
            System.Numerics.Quaternion mirroredRotation = new System.Numerics.Quaternion(-1 * rotation.X, rotation.Y, rotation.Z, -1 * rotation.W);
            double[] rotationDouble = FBXExporterHelper.RotationToDouble(mirroredRotation);

            var order = _globalRotationOrder;
            int rotOrderIndex = (int)order;

            // Values are taken in the same mapping row as the CHANNELS names, keeping each value
            // under its declared channel.
            Make3Values(builder, "", (float)rotationDouble[s_rotationOrderMapping[rotOrderIndex][0]],
                                    (float)rotationDouble[s_rotationOrderMapping[rotOrderIndex][1]],
                                    (float)rotationDouble[s_rotationOrderMapping[rotOrderIndex][2]]);
            // The trailing space makes the spaces per frame equal the channel count: the root
            // writes 2+1+2+1 = 6 and each joint 2+1 = 3.
            builder.Append(" ");
        }




        /// <summary>
        /// Nothing to finish; the buffered motion is written by WriteBVH.
        /// </summary>
        protected override void AnimationEnd(Entity entity)
        {

        }

        /// <summary>
        /// Reads the exported file back at the task's path. Declared nodes are the root plus
        /// joints, since End Sites have no CHANNELS line.
        /// </summary>
        public void DebugFileData()
        {
            var data = File.ReadAllText(Path.ChangeExtension(ExportTask.FilePath, GetFileExtension()));
            logger.Information("Declared Nodes Count:" + GetDeclaredNodes(data));
            logger.Information("Declared Channel Count:" + GetDeclaredChannels(data));
            logger.Information("Written Count:" + GetWrittenChannels(data));
        }

        /// <summary>
        /// True when the declared channel total equals the value count on the last line; other
        /// frame lines and the Frames header are not checked.
        /// </summary>
        public static bool IsValidFile(string filePath)
        {
            var data = File.ReadAllText(filePath);
            int declaredChannels = GetDeclaredChannels(data);
            int writtenChannels = GetWrittenChannels(data);

            return declaredChannels == writtenChannels;
        }

        private static int GetWrittenChannels(string data)
        {
            string[] separated = Regex.Split(data, "\n");
            // This assumes the text ends with the last frame line and no trailing newline. Each
            // value on that line is followed by one space, so the spaces give the value count.
            var lastLine = separated[separated.Length - 1];
            return lastLine.Count(x => x == ' ');
        }

        private static int GetDeclaredChannels(string data)
        {
            // The lazy match stops at the first digit, so "CHANNELS 6" becomes "6" once either
            // separator is stripped. A root with five joints sums to 6 + 3 × 5 = 21.
            MatchCollection matches = Regex.Matches(data, "(CHANNEL.*?[0-9])");
            int count = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                var value = matches[i].Value;
                count += int.Parse(value.Replace("CHANNELS\t", "").Replace("CHANNELS ", ""));
            }
            return count;
        }

        private static int GetDeclaredNodes(string data)
        {
            // Each root or joint has exactly one CHANNELS line.
            MatchCollection matches = Regex.Matches(data, "(CHANNEL.*?[0-9])");
            return matches.Count;
        }
    }
}
