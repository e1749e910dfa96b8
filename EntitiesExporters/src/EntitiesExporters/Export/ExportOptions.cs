/*
 * Holds the settings an export run reads, as a serializable struct whose constructor fills every
 * property from the DEFAULT_ constants. Several setters keep the settings consistent with each
 * other. Changing Format swaps in that format's default skeleton preset when the current preset is
 * unsupported, and choosing any preset other than Custom rewrites the skeleton target, naming set,
 * rest pose and reference pose. Two getters override their stored values for BVH, and Framerate is
 * clamped when written. ToString produces JSON using the names given in the JsonProperty
 * attributes.
 */
using System;
using System.Linq;
using Entities.Exporters;
using EntitiesExporters.Helper;
using Newtonsoft.Json;

namespace EntitiesExporters.Export
{
    /// <summary>
    /// Options for tuning exporters
    /// </summary>
    [Serializable]
    public struct ExportOptions
    {
        /// <summary>
        /// Format the constructor starts with; the skeleton defaults below are assigned next to it
        /// without running the Format setter's preset check.
        /// </summary>
        public const ExportFormats DEFAULT_EXPORT_FORMAT = ExportFormats.FBX;
        /// <summary>
        /// The constructor stores this as-is, bypassing the clamp that the Framerate setter
        /// applies.
        /// </summary>
        public const double DEFAULT_FRAMERATE = 30.00;
        
        // Skeleton
        public const ExportSkeletonPreset DEFAULT_SKELETON_PRESET = ExportSkeletonPreset.Default;
        public const bool DEFAULT_APPLY_SKELETON_RETARGETING = false;
        /// <summary>
        /// The constructor assigns these skeleton values directly rather than deriving them from
        /// the Default preset through the SkeletonPreset setter.
        /// </summary>
        public const ExportSkeletonTarget DEFAULT_SKELETON_TARGET = ExportSkeletonTarget.Newton;
        public const ExportSkeletonNamingSet DEFAULT_SKELETON_NAMING_SET = ExportSkeletonNamingSet.Default;
        public const ExportSkeletonPose DEFAULT_SKELETON_REST_POSE = ExportSkeletonPose.Embedded;
        public const ExportSkeletonPose DEFAULT_SKELETON_REFERENCE_POSE = ExportSkeletonPose.TPose;
        
        // FBX SDK
        public const FbxSdkWrapper.FBXFileFormat DEFAULT_FBX_FILE_FORMAT = FbxSdkWrapper.FBXFileFormat.Binary;
        public const FbxSdkWrapper.FBXFileVersion DEFAULT_FBX_FILE_VERSION = FbxSdkWrapper.FBXFileVersion.FBX201600;
        
        public const bool DEFAULT_OVERRIDE_EXISTING_FILES = false;
        public const bool DEFAULT_EXPORT_AS_SEPARATE_FILES = false;
        
        // Body and tracker export filter
        internal const bool DEFAULT_EXPORT_BODY_SKELETON = true;
        internal const bool DEFAULT_EXPORT_MESH = true;
        internal const bool DEFAULT_EXPORT_FACE = true;
        internal const bool DEFAULT_EXPORT_TRACKERS = false;
        public const bool DEFAULT_EXPORT_REFERENCE_POSE = true;
        public const bool DEFAULT_EXPORT_INBETWEEN_SHAPES = false;
        public const bool DEFAULT_ENSURE_ALL_BONES_ARE_INCLUDED_IN_SKIN_CLUSTERS = false;

        public const bool DEFAULT_ALWAYS_EXPORT_MESH_AS_SCENE_ROOT = false;
        public const ExportRootNodeNaming DEFAULT_ROOT_NODE_NAMING = ExportRootNodeNaming.ACTOR_NAME;
        public const bool DEFAULT_SKIP_ACTOR_SECOND_ROOT_BONE = false;
        
        // Media
        public const bool DEFAULT_EMBED_TEXTURES = true;

        // Actor
        public const bool DEFAULT_START_ANIMATION_AT_TIME_ZERO = true; // Start to first keyframe is relative to this item.
        public const bool DEFAULT_START_ANIMATION_AT_WORLD_ZERO = false; // Start to first keyframe is relative to this item.
        public const bool DEFAULT_EXTRACT_ROOT_MOTION = false;
        public const bool DEFAULT_USE_CONST_KEY_REDUCER = true;
        
        // Advanced
        public const bool DEFAULT_USE_AIM_FOR_THUMB = false;

        // Main
        private ExportFormats _format;
        
        // Skeleton
        private ExportSkeletonPreset _skeletonPreset;
        /// <summary>
        /// Setting any SkeletonPreset other than Custom overwrites these four fields, so values
        /// written before that are lost.
        /// </summary>
        private ExportSkeletonTarget _skeletonTarget;
        private ExportSkeletonNamingSet _namingSet;
        private ExportSkeletonPose _restPose;
        private ExportSkeletonPose _referencePose;
        
        // FBX SDK
        [JsonProperty("fbxFileFormat")]
        public FbxSdkWrapper.FBXFileFormat FbxFileFormat { get; set; }
        [JsonProperty("fbxFileVersion")]
        public FbxSdkWrapper.FBXFileVersion FbxFileVersion { get; set; }

        // Export filters
        [JsonProperty("embedMedia")]
        public bool EmbedTextures { get; set; }
        [JsonProperty("exportBodySkeleton")]
        public bool ExportBodySkeleton { get; set; }
        [JsonProperty("exportMesh")]
        public bool ExportMesh { get; set; }
        [JsonProperty("exportFace")]
        public bool ExportFace { get; set; }
        [JsonProperty("exportTrackers")]
        public bool ExportTrackers { get; set; }
        [JsonProperty("exportReferencePose")]
        public bool ExportReferencePose { get; set; }
        [JsonProperty("exportInbetweenShapes")]
        public bool ExportInbetweenShapes { get; set; }
        [JsonProperty("alwaysExportMeshAsSceneRoot")]
        public bool AlwaysExportMeshAsSceneRoot { get; set; }
        [JsonProperty("rootNodeNaming")]
        public ExportRootNodeNaming RootNodeNaming { get; set; }
        [JsonProperty("skipActorSecondRootBone")]
        public bool SkipActorSecondRootBone { get; set; }

        // Keyframes
        [JsonProperty("isAnimationStartsAtTimeZero")]
        public bool StartAnimationAtTimeZero { get; set; }
        [JsonProperty("isAnimationStartsAtWorldZero")]
        public bool StartAnimationAtWorldZero { get; set; }
        /// <summary>
        /// Raw stored value; ExtractRootMotion reads it only when Format is not BVH.
        /// </summary>
        private bool _extractRootMotion;
        [JsonProperty("isExtractRootMotion")]
        public bool ExtractRootMotion {
            // The readonly accessors do not modify the struct, so reading them on a readonly
            // instance needs no defensive copy.
            readonly get
            {
                // For BVH the getter always reports no root-motion extraction. The setter still
                // stores the value, so switching Format away from BVH brings the stored choice
                // back.
                if (Format == ExportFormats.BVH)
                {
                    return false;
                }
                return _extractRootMotion;
            }
            set => _extractRootMotion = value;
        }
        [JsonProperty("useConstKeyReducer")]
        public bool UseConstKeyReducer { get; set; }
        [JsonProperty("OverrideExistingFiles")]
        public bool OverrideExistingFiles { get; set; }
        private bool _exportAsSeparateFiles;
        [JsonProperty("ExportAsSeparateFiles")]
        public bool ExportAsSeparateFiles {
            readonly get
            {
                // For BVH the getter always reports separate files, while the stored flag survives
                // and applies again after Format changes.
                if (Format == ExportFormats.BVH)
                {
                    return true;
                }
                return _exportAsSeparateFiles;
            }
            set => _exportAsSeparateFiles = value;
        }

        [JsonProperty("format")]
        public ExportFormats Format
        {
            readonly get => _format;
            set {
                // The field is assigned before the check so that the SkeletonPreset setter
                // validates against the new format; in the other order it would check the old
                // format and could throw.
                _format = value;
                // Example: when the new format's supported list lacks the current preset, the
                // check is false. The preset then falls back to that format's default, which in
                // turn rewrites the four skeleton values unless that default is Custom.
                bool isSkeletonPresetSupported = new ExportOptionsPresetEnumerable(_format).GetSupportedSkeletonPresets().Contains(SkeletonPreset);
                if (!isSkeletonPresetSupported)
                {
                    SkeletonPreset = ExportOptionsHelper.GetDefaultSkeletonPreset(_format);
                }
            }
        }
        
        [JsonProperty("fps")]
        public double Framerate
        {
            readonly get => _framerate;
            set
            {
                // A value below ExportOptionsFpsEnumerable's minimum is stored as the minimum, and
                // one above the maximum is stored as the maximum. Math.Clamp throws if the minimum
                // exceeds the maximum.
                _framerate = Math.Clamp(value, ExportOptionsFpsEnumerable.GetMinValue(), ExportOptionsFpsEnumerable.GetMaxValue());
            }
        }
        
        [JsonIgnore] [JsonProperty("useAimForThumb")]
        public bool UseAimForThumb { get; set; }
        
        [JsonProperty("skeletonPreset")]
        public ExportSkeletonPreset SkeletonPreset
        {
            readonly get => _skeletonPreset;
            set
            {
                // Presets are checked against the current Format, so set Format before
                // SkeletonPreset. An unsupported preset throws InvalidOperationException before
                // any field changes.
                if (!new ExportOptionsPresetEnumerable(Format).GetSupportedSkeletonPresets().Contains(value))
                {
                    throw new InvalidOperationException($"Skeleton preset {value} cannot be applied for export format {Format}");
                }
                _skeletonPreset = value;
                // Custom keeps the target, naming set and poses that are already stored.
                if (_skeletonPreset == ExportSkeletonPreset.Custom)
                {
                    return;
                }
                // Any other preset expands into the values ExportOptionsHelper returns for it,
                // replacing all four skeleton settings in one step.
                SkeletonPresetValues valuesForPreset = ExportOptionsHelper.GetSkeletonPresetValues(_skeletonPreset);
                SkeletonTarget = valuesForPreset.SkeletonTarget;
                NamingSet = valuesForPreset.NamingSet;
                RestPose = valuesForPreset.RestPose;
                ReferencePose = valuesForPreset.ReferencePose;
            }
        }
        
        [JsonProperty("skeletonTarget")]
        public ExportSkeletonTarget SkeletonTarget
        {
            readonly get => _skeletonTarget;
            set
            {
                _skeletonTarget = value;
            }
        }
        
        [JsonProperty("namingSet")]
        public ExportSkeletonNamingSet NamingSet {
            readonly get => _namingSet;
            set => _namingSet = value;
        }
        [JsonProperty("restPose")]
        public ExportSkeletonPose RestPose {
            readonly get => _restPose;
            set => _restPose = value;
        }
        [JsonProperty("referencePose")]
        public ExportSkeletonPose ReferencePose {
            readonly get => _referencePose;
            set => _referencePose = value;
        }
        
        /// <summary>
        /// Backing field for Framerate; it stays within the clamp range only when written through
        /// the property.
        /// </summary>
        private double _framerate;

        // Constructors
        [JsonConstructor]
        public ExportOptions() {
            _format = DEFAULT_EXPORT_FORMAT;
            _skeletonPreset = DEFAULT_SKELETON_PRESET;
            _skeletonTarget = DEFAULT_SKELETON_TARGET;
            _namingSet = DEFAULT_SKELETON_NAMING_SET;
            _restPose = DEFAULT_SKELETON_REST_POSE;
            _referencePose = DEFAULT_SKELETON_REFERENCE_POSE;
            _exportAsSeparateFiles = DEFAULT_EXPORT_AS_SEPARATE_FILES;
            _extractRootMotion = DEFAULT_EXTRACT_ROOT_MOTION;
            _framerate = DEFAULT_FRAMERATE;

            UseAimForThumb = DEFAULT_USE_AIM_FOR_THUMB;
            FbxFileFormat = DEFAULT_FBX_FILE_FORMAT;
            FbxFileVersion = DEFAULT_FBX_FILE_VERSION;
            EmbedTextures = DEFAULT_EMBED_TEXTURES;
            
            ExportBodySkeleton = DEFAULT_EXPORT_BODY_SKELETON;
            ExportMesh = DEFAULT_EXPORT_MESH;
            ExportFace = DEFAULT_EXPORT_FACE;
            ExportTrackers = DEFAULT_EXPORT_TRACKERS;
            ExportReferencePose = DEFAULT_EXPORT_REFERENCE_POSE;
            ExportInbetweenShapes = DEFAULT_EXPORT_INBETWEEN_SHAPES;
            
            AlwaysExportMeshAsSceneRoot = DEFAULT_ALWAYS_EXPORT_MESH_AS_SCENE_ROOT;
            RootNodeNaming = DEFAULT_ROOT_NODE_NAMING;
            SkipActorSecondRootBone = DEFAULT_SKIP_ACTOR_SECOND_ROOT_BONE;
            
            StartAnimationAtTimeZero = DEFAULT_START_ANIMATION_AT_TIME_ZERO;
            StartAnimationAtWorldZero = DEFAULT_START_ANIMATION_AT_WORLD_ZERO;

            UseConstKeyReducer = DEFAULT_USE_CONST_KEY_REDUCER;
            OverrideExistingFiles = DEFAULT_OVERRIDE_EXISTING_FILES;
        }

        /// <summary>
        /// Serializes through the getters, so a BVH export shows ExtractRootMotion as false and
        /// ExportAsSeparateFiles as true whatever is stored.
        /// </summary>
        public readonly override string ToString() => JsonConvert.SerializeObject(this);
    }
}
