/*
 * Supplies the option lists for export settings. One class turns each value of a given enum into
 * an option entry, another yields a fixed ascending list of frame rates, and four more each hold a
 * shared static table that maps an enum of skeleton settings to display info and supported
 * formats. Those table classes can filter their entries by an export format set at construction,
 * and offer static lookups between enum values and display names, with a fixed fallback when a
 * name is unknown. The enumerators are lazy, so each pass re-reads the enum or table.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Extensions;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;

namespace Entities.Exporters
{
    /// <summary>
    /// Enumerable for export options, returns export options based on given enum type
    /// </summary>
    public class ExportOptionsEnumerable : IEnumerable<ExportOptionAttribute>
    {
        /// <summary>
        /// The constructor does not check this type; a null or non-enum type only fails once
        /// enumeration starts and Enum.GetValues rejects it.
        /// </summary>
        private readonly Type _enumType;

        /// <summary>
        /// Enumerator for the export options enumerable
        /// </summary>
        public IEnumerator<ExportOptionAttribute> GetEnumerator()
        {
            // Enum.GetValues runs again on every pass, so each enumeration yields one option per
            // value of the enum.
            foreach (Enum value in Enum.GetValues(_enumType))
            {
                ExportOptionAttribute? attribute = ExportOptionAttributeHelper.GetExportOptionInfo(value);

                // An attribute found by the helper for this value wins. The second argument of the
                // fallback is the advanced flag, so a value without an attribute becomes a
                // non-advanced option named by its description.
                yield return attribute ?? new ExportOptionAttribute(value.GetDescription(), false);
            }
        }

        /// <summary>
        /// Creates a new instance, that will return export options based on type given
        /// </summary>
        /// <param name="value">Type to return export options</param>
        public ExportOptionsEnumerable( Type value )
        {
            this._enumType = value;
        }

        /// <summary>
        /// Returns export options enumerator
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Enumerable for FPS export options, returns the supported frame rates
    /// </summary>
    public class ExportOptionsFpsEnumerable : IEnumerable<ExportOptionAttribute>
    {
        /// <summary>
        /// Must stay in ascending order, because GetMinValue and GetMaxValue read the first and
        /// last elements; with these values they return 12 and 100.
        /// </summary>
        private static readonly float[] s_fpsValues = { 12f, 24f, 25f, 30f, 50f, 60f, 100f };

        /// <summary>
        /// Enumerator for the export options enumerable
        /// </summary>
        public IEnumerator<ExportOptionAttribute> GetEnumerator()
        {
            foreach (float value in s_fpsValues)
            {
                // Whole-number floats format without a fraction, so 24f becomes the option name
                // "24".
                yield return new ExportOptionAttribute(value.ToString(), false);
            }
        }

        /// <summary>
        /// Minimum allowed FPS value
        /// </summary>
        public static float GetMinValue() => s_fpsValues[ 0 ];

        /// <summary>
        /// Maximal allowed FPS value
        /// </summary>
        public static float GetMaxValue() => s_fpsValues[ s_fpsValues.Length - 1 ];

        /// <summary>
        /// Returns export options enumerator
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Extends the base option, which holds the name and the advanced flag, with a tooltip, a
    /// stretchable flag and the formats the entry may be offered for. The four table classes filter
    /// on that format list.
    /// </summary>
    public class ExportOptionPresetInfo : ExportOptionAttribute
    {
        public string Tooltip { get; private set; }
        public bool IsStretchable { get; private set; }

        public ExportFormats[] FormatsSupported { get; private set; }

        /// <summary>
        /// The formats array is stored by reference, not copied, so later edits to the caller's
        /// array change which formats the entry is offered for.
        /// </summary>
        public ExportOptionPresetInfo(string name, ExportFormats[] formatsSupported, string tooltip = "", bool isStretchable = false, bool isAdvanced = false) : base(name, isAdvanced)
        {
            Tooltip = tooltip;
            IsStretchable = isStretchable;
            FormatsSupported = formatsSupported;
        }
    }

    public class ExportOptionsPresetEnumerable : IEnumerable<ExportOptionPresetInfo>
    {
        /// <summary>
        /// Null when built with the parameterless constructor, which turns the filter off so every
        /// table entry is listed.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        /// <summary>
        /// Shared by every instance and by the static lookups. Readonly fixes only the reference,
        /// so adding or removing entries at runtime changes every listing. Display names must stay
        /// unique for GetExportPreset to map back to the right key. A BVH filter passes all seven
        /// presets, FBX or GLTF pass six because Biped is BVH-only. Custom is the only entry also
        /// flagged advanced, and UE4 and UE5 are the only non-stretchable ones.
        /// </summary>
        public static readonly Dictionary <ExportSkeletonPreset, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonPreset, ExportOptionPresetInfo>()
        {
            { ExportSkeletonPreset.Default, new ExportOptionPresetInfo("Default", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "4 spine bones, Jalvorix Newton naming and with scaling", true) },
            { ExportSkeletonPreset.HumanIK, new ExportOptionPresetInfo("HumanIK", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "4 spine bones, HumanIK naming and without scaling", true) },
            { ExportSkeletonPreset.Mixamo, new ExportOptionPresetInfo("Mixamo", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "3 spine bones, HumanIK naming and without scaling", true) },
            { ExportSkeletonPreset.UE4, new ExportOptionPresetInfo("Mannequin (UE4)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "3 spine bones, UE4 Mannequin naming and reference pose") },
            { ExportSkeletonPreset.UE5, new ExportOptionPresetInfo("Manny (UE5)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "5 spine bones, UE5 Manny naming and reference pose") },
            { ExportSkeletonPreset.Biped, new ExportOptionPresetInfo("3ds Max Biped", new ExportFormats[]{ ExportFormats.BVH }, "3 spine bones, 3ds Max biped naming", true) },
            { ExportSkeletonPreset.Custom, new ExportOptionPresetInfo("Custom", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Custom skeleton preset settings", true, true) },
        };

        public ExportOptionsPresetEnumerable( ExportFormats exportFormat )
        {
            _exportFormat = exportFormat;
        }

        public ExportOptionsPresetEnumerable() { }

        /// <summary>
        /// Uses the dictionary indexer directly, so a preset value missing from the table throws
        /// KeyNotFoundException instead of falling back.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo( ExportSkeletonPreset preset ) => presetInfos[ preset ];
        /// <summary>
        /// Linear search that compares each entry's display name using ordinal, case-sensitive
        /// equality. For example, "Custom" returns ExportSkeletonPreset.Custom, while "custom",
        /// null or an unknown name returns Default.
        /// </summary>
        public static ExportSkeletonPreset GetExportPreset( string presetName )
        {
            foreach ( ExportSkeletonPreset exportPreset in presetInfos.Keys )
            {
                if ( presetInfos[ exportPreset ].Name == presetName )
                    return exportPreset;
            }

            return ExportSkeletonPreset.Default;
        }

        /// <summary>
        /// Applies the same format filter as GetEnumerator but yields the keys instead of the info
        /// objects; with BVH set it yields all seven presets.
        /// </summary>
        public IEnumerable<ExportSkeletonPreset> GetSupportedSkeletonPresets( )
        {
            foreach ( KeyValuePair<ExportSkeletonPreset, ExportOptionPresetInfo> pair in presetInfos )
            {
                // Array.IndexOf returns -1 when the format is absent, so a non-negative index
                // means this entry supports the chosen format.
                if ( _exportFormat == null || System.Array.IndexOf( pair.Value.FormatsSupported, _exportFormat ) >= 0 )
                    yield return pair.Key;
            }
        }

        /// <summary>
        /// The filter runs on every enumeration against the table's current contents, so nothing is
        /// cached per instance.
        /// </summary>
        public IEnumerator<ExportOptionPresetInfo> GetEnumerator()
        {
            foreach ( KeyValuePair<ExportSkeletonPreset, ExportOptionPresetInfo> exportPreset in presetInfos )
            {
                ExportOptionPresetInfo presetInfo = exportPreset.Value;

                if ( _exportFormat == null || System.Array.IndexOf( presetInfo.FormatsSupported, _exportFormat ) >= 0 )
                    yield return presetInfo;
            }
        }

        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so callers that only see
        /// IEnumerable get the same filtered sequence.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExportSkeletonNamingSetEnumerable : IEnumerable<ExportOptionPresetInfo>
    {
        /// <summary>
        /// Null from the parameterless constructor, which means no format filter.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        /// <summary>
        /// "Jalvorix Newton" (Default) is not offered for BVH, while "3ds Max Biped" is offered
        /// only for BVH.
        /// </summary>
        public static readonly Dictionary <ExportSkeletonNamingSet, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonNamingSet, ExportOptionPresetInfo>()
        {
            { ExportSkeletonNamingSet.Default, new ExportOptionPresetInfo("Jalvorix Newton", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.GLTF }, "Jalvorix Newton skeleton naming convention") },
            { ExportSkeletonNamingSet.HumanIK, new ExportOptionPresetInfo("HumanIK", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "HumanIK skeleton naming convention") },
            { ExportSkeletonNamingSet.Mixamo, new ExportOptionPresetInfo("Mixamo", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Mixamo skeleton naming convention") },
            { ExportSkeletonNamingSet.UE, new ExportOptionPresetInfo("Unreal Engine", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine Mannequin skeleton naming convention") },
            { ExportSkeletonNamingSet.Biped, new ExportOptionPresetInfo("3ds Max Biped", new ExportFormats[]{ ExportFormats.BVH }, "3ds Max biped skeleton naming convention") },
        };

        public ExportSkeletonNamingSetEnumerable( ExportFormats exportFormat )
        {
            _exportFormat = exportFormat;
        }

        public ExportSkeletonNamingSetEnumerable() { }

        /// <summary>
        /// Throws KeyNotFoundException for a naming set that is not a key in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo( ExportSkeletonNamingSet preset ) => presetInfos[ preset ];

        /// <summary>
        /// Exact, case-sensitive match on the display name. Only the five names in the table
        /// resolve to their own key.
        /// </summary>
        public static ExportSkeletonNamingSet GetExportPreset( string presetName)
        {
            foreach ( ExportSkeletonNamingSet exportPreset in presetInfos.Keys )
            {
                if ( presetInfos[ exportPreset ].Name == presetName )
                    return exportPreset;
            }

            // Unmatched names fall back to Default ("Jalvorix Newton"), which is not listed for
            // BVH.
            return ExportSkeletonNamingSet.Default;
        }

        public IEnumerator<ExportOptionPresetInfo> GetEnumerator()
        {
            foreach ( KeyValuePair<ExportSkeletonNamingSet, ExportOptionPresetInfo> exportPreset in presetInfos )
            {
                ExportOptionPresetInfo presetInfo = exportPreset.Value;

                // An entry passes when no format was set or its list holds the chosen one. BVH
                // keeps every entry except Default, and FBX or GLTF keep every entry except Biped,
                // so each filter yields four of the five.
                if ( _exportFormat == null || System.Array.IndexOf( presetInfo.FormatsSupported, _exportFormat ) >= 0 )
                    yield return presetInfo;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExportSkeletonPoseEnumerable : IEnumerable<ExportOptionPresetInfo>
    {
        private readonly ExportFormats? _exportFormat;

        /// <summary>
        /// Embedded is the only pose without BVH support. A BVH filter yields five of the six
        /// poses, and FBX or GLTF yield all six.
        /// </summary>
        public static readonly Dictionary <ExportSkeletonPose, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonPose, ExportOptionPresetInfo>()
        {
            { ExportSkeletonPose.Embedded, new ExportOptionPresetInfo("Embedded", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.GLTF }, "Will use the embedded pose") },
            { ExportSkeletonPose.TPose, new ExportOptionPresetInfo("T-Pose", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Standard T-pose") },
            { ExportSkeletonPose.StraightPose, new ExportOptionPresetInfo("Straight Pose", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Straight pose with arms down") },
            { ExportSkeletonPose.APoseUE4, new ExportOptionPresetInfo("A-Pose (UE4)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "A-Pose compatible with UE4 Mannequin") },
            { ExportSkeletonPose.APoseUE5, new ExportOptionPresetInfo("A-Pose (UE5)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "A-Pose compatible with UE5 Mannequin") },
            { ExportSkeletonPose.RelaxTPose, new ExportOptionPresetInfo("T-Pose (iClone)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "T-Pose compatible with iClone") },
        };

        public ExportSkeletonPoseEnumerable( ExportFormats exportFormat )
        {
            _exportFormat = exportFormat;
        }

        /// <summary>
        /// Leaves _exportFormat null, so enumeration lists all six poses.
        /// </summary>
        public ExportSkeletonPoseEnumerable() { }

        /// <summary>
        /// Throws KeyNotFoundException when the pose is not a key in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo( ExportSkeletonPose preset ) => presetInfos[ preset ];

        public static ExportSkeletonPose GetExportPreset( string presetName )
        {
            foreach ( ExportSkeletonPose exportPreset in presetInfos.Keys )
            {
                if ( presetInfos[ exportPreset ].Name == presetName )
                    return exportPreset;
            }

            // Unknown or differently cased names map to Embedded, which a BVH-filtered list does
            // not contain.
            return ExportSkeletonPose.Embedded;
        }

        public IEnumerator<ExportOptionPresetInfo> GetEnumerator()
        {
            foreach ( KeyValuePair<ExportSkeletonPose, ExportOptionPresetInfo> exportPreset in presetInfos )
            {
                ExportOptionPresetInfo presetInfo = exportPreset.Value;

                // Same membership test as the other tables: a non-negative index means the pose
                // supports the chosen format.
                if ( _exportFormat == null || System.Array.IndexOf( presetInfo.FormatsSupported, _exportFormat ) >= 0 )
                    yield return presetInfo;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExportSkeletonTargetEnumerable : IEnumerable<ExportOptionPresetInfo>
    {
        private readonly ExportFormats? _exportFormat;

        /// <summary>
        /// Newton is the only target without BVH support. A BVH filter yields four of the five
        /// targets, and FBX or GLTF yield all five.
        /// </summary>
        public static readonly Dictionary <ExportSkeletonTarget, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonTarget, ExportOptionPresetInfo>()
        {
            { ExportSkeletonTarget.Newton, new ExportOptionPresetInfo("Newton", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.GLTF }, "Raw Newton skeleton") },
            { ExportSkeletonTarget.Stickton3Spines, new ExportOptionPresetInfo("Stickton 3", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Stickton 3 spine joints with baked scales") },
            { ExportSkeletonTarget.Stickton4Spines, new ExportOptionPresetInfo("Stickton 4", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Stickton 4 spine joints with baked scales") },
            { ExportSkeletonTarget.MannequinUE4, new ExportOptionPresetInfo("Mannequin (UE4)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine 4 Mannequin skeleton without baked scales") },
            { ExportSkeletonTarget.MannyUE5, new ExportOptionPresetInfo("Manny (UE5)", new ExportFormats[]{ ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine 5 Manny skeleton without baked scales") },
        };

        /// <summary>
        /// Passing a format turns on filtering; the parameterless overload leaves _exportFormat
        /// null and lists all five targets.
        /// </summary>
        public ExportSkeletonTargetEnumerable( ExportFormats exportFormat )
        {
            _exportFormat = exportFormat;
        }

        public ExportSkeletonTargetEnumerable() { }

        /// <summary>
        /// Throws KeyNotFoundException when the target is not a key in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo( ExportSkeletonTarget preset ) => presetInfos[ preset ];

        public static ExportSkeletonTarget GetExportPreset( string presetName )
        {
            foreach ( ExportSkeletonTarget exportPreset in presetInfos.Keys )
            {
                if ( presetInfos[ exportPreset ].Name == presetName )
                    return exportPreset;
            }

            // Unknown or differently cased names map to Newton, which is not in a BVH-filtered
            // list.
            return ExportSkeletonTarget.Newton;
        }

        public IEnumerator<ExportOptionPresetInfo> GetEnumerator()
        {
            foreach ( KeyValuePair<ExportSkeletonTarget, ExportOptionPresetInfo> exportPreset in presetInfos )
            {
                ExportOptionPresetInfo presetInfo = exportPreset.Value;

                // Filtering happens lazily during iteration, so changes to the shared table show
                // up in the next enumeration.
                if ( _exportFormat == null || System.Array.IndexOf( presetInfo.FormatsSupported, _exportFormat ) >= 0 )
                    yield return presetInfo;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
