/*
 * Derives export behaviour from ExportOptions. It maps formats to exporters and default skeleton
 * presets, expands a preset into its target, naming set and poses, and answers which choices apply
 * for a given format, target or naming set. Enum members can carry ExportOptionAttribute metadata,
 * which is read by reflection and used to find a member by its attribute Name. FilterExportTargets
 * turns an ExportTask's clip and entity GUIDs into a de-duplicated set of exposed entities, using
 * one ExposedEntityOptions built from the task's skeleton target for both paths. Most format
 * switches throw NotImplementedException for formats they do not list.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesExporters.Exporters;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using EntitiesResources;
using Serilog;
using Guid = System.Guid;
using IWorld = Entities.Persistence.IWorld;

namespace EntitiesExporters.Helper
{
    /// <summary>
    /// Reads ExportOptionAttribute metadata off enum members and searches members by the
    /// attribute's Name.
    /// </summary>
    public static class ExportOptionAttributeHelper
    {
        /// <summary>
        /// Goes through the member's FieldInfo because attributes sit on fields, not on values.
        /// Returns null when the value has no named member, such as an integer cast to the enum
        /// that matches no member, or when the member has no attribute.
        /// </summary>
        public static Export.ExportOptionAttribute GetExportOptionInfo(this Enum value)
        {
            var type = value.GetType();
            var name = Enum.GetName(type, value);
            if (name == null)
                return null;
            var field = type.GetField(name);
            if (field == default(FieldInfo))
                return null;
            if (Attribute.GetCustomAttribute(field, typeof(Export.ExportOptionAttribute)) is Export.ExportOptionAttribute attribute)
                return attribute;
            return null;
        }

        /// <summary>
        /// Walks Enum.GetValues in ascending underlying-value order and returns the first member
        /// whose attribute Name equals name, so duplicate names resolve to the lowest value. A
        /// member without the attribute yields a null Name, so a null name matches the first such
        /// member. On no match it returns false with matchingValue left at default.
        /// </summary>
        public static bool TryGetExportOptionEnumFromName<T>(string name, out T matchingValue)
            where T : Enum
        {
            matchingValue = default;
            foreach (Enum value in Enum.GetValues(typeof(T)))
            {
                if (name != value.GetExportOptionInfo()?.Name)
                    continue;
                matchingValue = (T)value;
                return true;
            }
            return false;
        }
    }
}

namespace EntitiesExporters.Helper
{
    public static class ExportOptionsHelper
    {
        /// <summary>
        /// Maps each supported format to its exporter; any other format throws
        /// NotImplementedException carrying the format's name.
        /// </summary>
        public static ExporterEnum ToExporterEnum(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.FBX  => ExporterEnum.FbxExporter,
                Export.ExportFormats.BVH  => ExporterEnum.BvhExporter,
                Export.ExportFormats.GLTF => ExporterEnum.GLTFExporter,
                _ => throw new NotImplementedException(options.Format.ToString())
            };

        /// <summary>
        /// Compares against a freshly constructed ExportOptions through Equals, so the answer
        /// follows however ExportOptions defines equality.
        /// </summary>
        public static bool AreDefaultOptions(this Export.ExportOptions options) =>
            options.Equals(new Export.ExportOptions());

        /// <summary>
        /// Only the skeleton target feeds the result: IsNewtonSkeleton is true exactly when the
        /// target is Newton.
        /// </summary>
        public static ExposedEntityOptions ToExposedEntityOptions(
            this Export.ExportOptions options) =>
            new ExposedEntityOptions
            {
                IsNewtonSkeleton = options.SkeletonTarget == Export.ExportSkeletonTarget.Newton
            };

        public static bool CanCustomizeSkeletonOptions(this Export.ExportOptions options) =>
            options.SkeletonPreset == Export.ExportSkeletonPreset.Custom;

        /// <summary>
        /// True for every target other than Newton, which matches GetSkeletonRetargetingWorld
        /// returning a world for those targets and null for Newton.
        /// </summary>
        public static bool WillRetargetNewtonSkeleton(this Export.ExportOptions options) =>
            options.SkeletonTarget != Export.ExportSkeletonTarget.Newton;

        /// <summary>
        /// FBX and GLTF start from Default; BVH starts from HumanIK, which GetSkeletonPresetValues
        /// expands to Stickton4Spines with HumanIK naming.
        /// </summary>
        public static Export.ExportSkeletonPreset GetDefaultSkeletonPreset(
            this Export.ExportFormats format) =>
            format switch
            {
                Export.ExportFormats.FBX  => Export.ExportSkeletonPreset.Default,
                Export.ExportFormats.BVH  => Export.ExportSkeletonPreset.HumanIK,
                Export.ExportFormats.GLTF => Export.ExportSkeletonPreset.Default,
                _ => throw new NotImplementedException(format.ToString())
            };

        /// <summary>
        /// Expands a preset into target, naming set, rest pose and reference pose, in the order of
        /// the SkeletonPresetValues constructor. Custom has no fixed values and throws, so check
        /// CanCustomizeSkeletonOptions before calling. Only Biped uses a rest pose other than
        /// Embedded.
        /// </summary>
        public static SkeletonPresetValues GetSkeletonPresetValues(
            this Export.ExportSkeletonPreset preset) =>
            preset switch
            {
                Export.ExportSkeletonPreset.Default => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.Newton,
                    Export.ExportSkeletonNamingSet.Default,
                    Export.ExportSkeletonPose.Embedded,
                    Export.ExportSkeletonPose.TPose),
                Export.ExportSkeletonPreset.HumanIK => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.Stickton4Spines,
                    Export.ExportSkeletonNamingSet.HumanIK,
                    Export.ExportSkeletonPose.Embedded,
                    Export.ExportSkeletonPose.TPose),
                Export.ExportSkeletonPreset.Mixamo => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.Stickton3Spines,
                    Export.ExportSkeletonNamingSet.Mixamo,
                    Export.ExportSkeletonPose.Embedded,
                    Export.ExportSkeletonPose.TPose),
                Export.ExportSkeletonPreset.UE4 => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.MannequinUE4,
                    Export.ExportSkeletonNamingSet.UE,
                    Export.ExportSkeletonPose.Embedded,
                    Export.ExportSkeletonPose.APoseUE4),
                Export.ExportSkeletonPreset.UE5 => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.MannyUE5,
                    Export.ExportSkeletonNamingSet.UE,
                    Export.ExportSkeletonPose.Embedded,
                    Export.ExportSkeletonPose.APoseUE5),
                Export.ExportSkeletonPreset.Biped => new SkeletonPresetValues(
                    Export.ExportSkeletonTarget.Stickton3Spines,
                    Export.ExportSkeletonNamingSet.Biped,
                    Export.ExportSkeletonPose.StraightPose,
                    Export.ExportSkeletonPose.StraightPose),
                Export.ExportSkeletonPreset.Custom => throw new NotImplementedException(),
                _ => throw new NotImplementedException(preset.ToString())
            };

        /// <summary>
        /// Copies the sequence into an array first so Array.ConvertAll can map each entity to its
        /// guid in input order.
        /// </summary>
        public static Guid[] ToGuids(
            this IEnumerable<Entity> entities) =>
            Array.ConvertAll(entities.ToArray(), x => x.guid);

        public static Guid[] ToGuids(
            this IClipPlayer[] clips) =>
            Array.ConvertAll(clips, x => x.guid);

        /// <summary>
        /// Newton returns null because no retargeting world is needed. The other listed targets
        /// load their world through EntityFactory on every call, and unknown targets throw.
        /// </summary>
        public static IWorld.WorldBase GetSkeletonRetargetingWorld(
            this Export.ExportSkeletonTarget target) =>
            target switch
            {
                Export.ExportSkeletonTarget.Newton => null,
                Export.ExportSkeletonTarget.Stickton3Spines => EntityFactory.LoadStickton3World(),
                Export.ExportSkeletonTarget.Stickton4Spines => EntityFactory.LoadStickton4World(),
                Export.ExportSkeletonTarget.MannequinUE4 => EntityFactory.LoadMannequinWorld(),
                Export.ExportSkeletonTarget.MannyUE5 => EntityFactory.LoadMannyWorld(),
                _ => throw new NotImplementedException(target.ToString())
            };

        /// <summary>
        /// Only the Newton and Stickton targets are stretchable; the UE4 and UE5 mannequins are
        /// not.
        /// </summary>
        public static bool IsStretchable(
            this Export.ExportSkeletonTarget target) =>
            target switch
            {
                Export.ExportSkeletonTarget.Newton => true,
                Export.ExportSkeletonTarget.Stickton3Spines => true,
                Export.ExportSkeletonTarget.Stickton4Spines => true,
                Export.ExportSkeletonTarget.MannequinUE4 => false,
                Export.ExportSkeletonTarget.MannyUE5 => false,
                _ => throw new NotImplementedException(target.ToString())
            };

        /// <summary>
        /// True whenever the rest pose is not Embedded. Among the fixed presets, only Biped, whose
        /// rest pose is StraightPose, gives true.
        /// </summary>
        public static bool UsePreRotations(
            this Export.ExportOptions options) =>
            options.RestPose != Export.ExportSkeletonPose.Embedded;

        /// <summary>
        /// Unlike the other format switches, unlisted formats fall through to the mesh or face
        /// flags instead of throwing. For example, GLTF with ExportMesh false and ExportFace true
        /// returns true.
        /// </summary>
        public static bool WillExportMesh(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.BVH => false,  // NOTE: BVH has no mesh data to export
                _ => options.ExportMesh || options.ExportFace
            };

        /// <summary>
        /// A custom root node name is allowed only with the Default naming set.
        /// </summary>
        public static bool CanSetCustomRootNodeName(
            this Export.ExportOptions options) =>
            options.NamingSet == Export.ExportSkeletonNamingSet.Default;

        /// <summary>
        /// Skipping the actor root node is allowed only when the skeleton stays Newton, which is
        /// also the case where no retargeting happens.
        /// </summary>
        public static bool CanSetSkipActorRootNode(
            this Export.ExportOptions options) =>
            options.SkeletonTarget == Export.ExportSkeletonTarget.Newton;

        public static bool CanChooseFbxOptions(
            this Export.ExportOptions options) =>
            options.Format == Export.ExportFormats.FBX;

        /// <summary>
        /// This method and the three below share one rule: FBX and GLTF allow the choice, BVH does
        /// not, and unknown formats throw.
        /// </summary>
        public static bool CanChooseIncludedData(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.FBX => true,
                Export.ExportFormats.BVH => false,
                Export.ExportFormats.GLTF => true,
                _ => throw new NotImplementedException(options.Format.ToString())
            };

        public static bool CanChooseEmbedTextures(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.FBX => true,
                Export.ExportFormats.BVH => false,
                Export.ExportFormats.GLTF => true,
                _ => throw new NotImplementedException(options.Format.ToString())
            };

        public static bool CanChooseExtractRootMotion(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.FBX => true,
                Export.ExportFormats.BVH => false,
                Export.ExportFormats.GLTF => true,
                _ => throw new NotImplementedException(options.Format.ToString())
            };

        public static bool CanChooseExportSeparateFile(
            this Export.ExportOptions options) =>
            options.Format switch
            {
                Export.ExportFormats.FBX => true,
                Export.ExportFormats.BVH => false,
                Export.ExportFormats.GLTF => true,
                _ => throw new NotImplementedException(options.Format.ToString())
            };
    }

    /// <summary>
    /// Immutable group of the four skeleton values that GetSkeletonPresetValues produces.
    /// </summary>
    public readonly struct SkeletonPresetValues
    {
        public Export.ExportSkeletonTarget SkeletonTarget { get; }
        public Export.ExportSkeletonNamingSet NamingSet { get; }
        public Export.ExportSkeletonPose RestPose { get; }
        public Export.ExportSkeletonPose ReferencePose { get; }

        public SkeletonPresetValues(
            Export.ExportSkeletonTarget skeletonTarget,
            Export.ExportSkeletonNamingSet namingSet,
            Export.ExportSkeletonPose restPose,
            Export.ExportSkeletonPose referencePose)
        {
            SkeletonTarget = skeletonTarget;
            NamingSet = namingSet;
            RestPose = restPose;
            ReferencePose = referencePose;
        }
    }
}

namespace EntitiesExporters.Helper
{
    public static class FilterExportTargets
    {
        /// <summary>
        /// Logger tagged with this class as its context.
        /// </summary>
        private static readonly ILogger s_logger = Entities.Abstractions
                                                           .Helper.Logger
                                                           .GetLogger()
                                                           .ForContext(typeof(FilterExportTargets));
        /// <summary>
        /// Gathers entities from two sources into a HashSet, so an entity reached both through a
        /// clip and by its own guid is returned once. Clip entities come from
        /// GetClipExposedEntities with the options built from the task. Entities named directly are
        /// kept only if IsExposedEntity passes with the same options. When both guid lists are
        /// null, the result is empty.
        /// </summary>
        public static IEnumerable<Entity> FilterExposedEntities(
            this IWorld.IWorldOfEntities world,
            Export.ExportTask task)
        {
            var entities = new HashSet<Entity>();
            var core = ExportOptionsHelper.ToExposedEntityOptions(task.Options);

            // Find entities from clips to export
            if (task.ClipGuidsToExport != null)
            {
                // Each clip guid is resolved in the world before that clip's exposed entities are
                // merged into the set.
                foreach (var entitiesFromClip in
                         from clip in task.ClipGuidsToExport
                                                 .Select(guid => world.GetClipPlayerByID(guid))
                         select clip.GetClipExposedEntities(core))
                    entities.UnionWith(entitiesFromClip);
            }

            // Filter entities to export
            if (task.EntityGuidsToExport != null)
            {
                // Lookup and filtering are deferred until the loop below enumerates the query.
                var entitiesFiltered = from entity in task.EntityGuidsToExport
                                                          .Select(guid => world.GetEntityByID(guid))
                                       where entity.IsExposedEntity(core)
                                       select entity;
                foreach (var entity in entitiesFiltered)
                    entities.Add(entity);
            }

            s_logger.Information($"Filtered entities to export; {entities.Count()} entities included");

            return entities;
        }

        /// <summary>
        /// Derives the exposed-entity options from ExportOptions with the same conversion
        /// FilterExposedEntities uses.
        /// </summary>
        public static IEnumerable<Entity> GetClipExportedEntities(
            this IClipPlayer clip,
            Export.ExportOptions options) =>
            clip.GetClipExposedEntities(options.ToExposedEntityOptions());
    }
}
