/*
 * Groups what one export run needs: the options, the time range, the output location and the GUIDs
 * of the clips and entities to write. The output path is kept as a directory plus a file name
 * without extension. The entity list can be filled by filtering a world against this task.
 */
using System;
using System.IO;
using Entities.Helper;
using Entities.Persistence;
using EntitiesResources;
using EntitiesExporters.Helper;
using EntityGuid = System.Guid;
using IWorld = Entities.Persistence.IWorld;

namespace EntitiesExporters.Export
{
    /// <summary>
    /// Encapsulates all info about export actions [output file path, output file format, entities guids, clips guids]
    /// </summary>
    public class ExportTask
    {
        /// <summary>
        /// Options is a struct field, so its members can be changed in place through the task,
        /// while copying it out yields an independent value.
        /// </summary>
        public ExportOptions Options;
        public TimeRangeLong Range = new(); // For manual import
        
        public string ExportDirectory;
        private string _fileName;
        public string FileName
        {
            get => _fileName;
            // Keeps only the bare name: "out/walk.fbx" is stored as "walk".
            set => _fileName = Path.GetFileNameWithoutExtension(value);
        }

        public string FilePath
        {
            // Returns the directory and the name without extension, so "exports" and "walk" give
            // "exports/walk". Path.Combine throws if ExportDirectory is null.
            get => Path.Combine(ExportDirectory, FileName);
            set
            {
                ExportDirectory = Path.GetDirectoryName(value);
                FileName = Path.GetFileNameWithoutExtension(value);
            }
        }

        public float Duration => Range.duration.GetSeconds();

        public void SetExposedEntitiesToExport(IWorld.IWorldOfEntities world) =>
            EntityGuidsToExport = FilterExportTargets.FilterExposedEntities(world, this).ToGuids();
        public Guid[] ClipGuidsToExport = Array.Empty<Guid>(); // For manual import, clips will be visible in composition tree
        public Guid[] EntityGuidsToExport = Array.Empty<Guid>();
        
        public IWorld.WorldBase NewtonRetargetingWorld { get; private set; }

        internal bool TrySetNewtonRetargetingWorld()
        {
            // Reads Options.SkeletonTarget at call time, so call this after the options are final.
            // The result is stored even when it is null.
            NewtonRetargetingWorld = ExportOptionsHelper.GetSkeletonRetargetingWorld(Options.SkeletonTarget);
            return NewtonRetargetingWorld != null;
        }
        
        public bool Verbose;
        public bool RedirectStdHandles;

        public override string ToString() => $"{Options} " +
                                             $"| Path: {ExportDirectory} {FileName} " +
                                             $"| Range: {Range} ({Duration}s) " +
                                             $"| Clips GUIDs: {ClipGuidsToExport} " +
                                             $"| Entities GUIDs: {EntityGuidsToExport}";
    }
}
