/*
 * Drives a staged export of world entities, optionally animated by one clip, and leaves the file
 * format to derived classes through abstract and virtual hooks. Export(World, ExportTask,
 * IProgress) checks the task, prepares it (clip, retargeting world, file name, range) and runs the
 * clip's post-process pass. It then calls the virtual Export(), which builds nodes, sets mesh
 * visibility, adds meshes and retarget constraints, samples the frames of the range and saves the
 * file. Entities with a NewtonComponent are exported through roots of the task's
 * NewtonRetargetingWorld, picked by a running index over the list, so every pass must walk the
 * entity list in the same order. Name maps, id maps, root-motion samples and retarget constraints
 * live in instance fields that earlier stages fill and later stages read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Entities.Enumerators;
using Entities.Enumerators.Hierarchy;
using Entities.Animation;
using EntityMathematics;
using EntityMathematics.Extensions;
using Entities.Persistence;
using SerilogILogger = Serilog.ILogger;
using EntityTypes;
using EntitiesResources;
using EntitiesExporters.Export;
using System.Numerics;
using EntitiesExporters.Helper;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Animator;
using System.Runtime.CompilerServices;
using Entities.Helper;
using Entities.Components.Mesh;
using Entities.Character.Humanoid;
using Entities.Animation.Constraints;
using Entities.Abstractions.Helper.IO;
using IOHelper = Entities.Abstractions.Helper.IO.IOHelper;
using EntityTypes.Animation;

namespace Entities.Exporters
{
    public abstract class ExporterBase : IExporter, IDisposable
    {
        /// <summary>
        /// Characters ApplyFilenameRules swaps out of the task file name. Both path separators
        /// become '-', so a name such as "a/b" turns into "a-b" and cannot point into a subfolder.
        /// </summary>
        private static readonly Dictionary<char, char> s_filenameReplacementRules = new Dictionary<char, char>() { { '/', '-' }, { '\\', '-' } };

        /// <summary>
        /// Holds one root-motion sample per exported frame of a humanoid root.
        /// ExtractRootMotionBegin fills it and AddWorldFrame reads it at the frame's export index.
        /// </summary>
        private class RootMotionData
        {
            /// <summary>
            /// Each entry holds the hip position and rotation as sampled, then the ground-level
            /// position and the rotation derived from the hip. The array length equals the number
            /// of frames in the export range.
            /// </summary>
            public (Vector3 LocalPosition, Quaternion LocalRotation, Vector3 LocalPositionHorizontal, Quaternion LocalRotationHorizontal)[] RootMotion { get; private set; } = null;

            public RootMotionData((Vector3 LocalPosition, Quaternion LocalRotation, Vector3 LocalPositionHorizontal, Quaternion LocalRotationHorizontal)[] rootMotion) => RootMotion = rootMotion;
        }

        /// <summary>
        /// Pairs the constraints built by SetupRetargetConstraints with the animatable references
        /// their paths resolve against, so each sampled frame can re-run them with one call.
        /// </summary>
        private class ExportRetargetData
        {
            private readonly HumanoidRetargetingConstraint _humanoidConstraint;
            private readonly FaceRetargetingConstraint _faceConstraint;
            private readonly BaseAnimatableReference[] _animatables;

            public ExportRetargetData(HumanoidRetargetingConstraint humanoidConstraint, FaceRetargetingConstraint faceConstraint, BaseAnimatableReference[] animatables)
            {
                _humanoidConstraint = humanoidConstraint;
                _faceConstraint = faceConstraint;
                _animatables = animatables;
            }

            /// <summary>
            /// Runs the humanoid constraint first, then the face constraint if one was built. The
            /// face constraint is null when the source has no head-face entity or the target has no
            /// face mesh.
            /// </summary>
            public void Execute()
            {
                _humanoidConstraint.Execute(_animatables, forceExecute: false);
                _faceConstraint?.Execute(_animatables, forceExecute: false);
            }
        }

        /// <summary>
        /// Snapshot of a root's local transform, taken by MapRootTransform and written back by
        /// UnMapRootTransform.
        /// </summary>
        private class TransformData
        {
            public Vector3 LocalPosition { get; set; }
            public Quaternion LocalRotation { get; set; }
            public Vector3 LocalScale { get; set; }

            public TransformData(Vector3 position, Quaternion rotation, Vector3 scale)
            {
                LocalPosition = position;
                LocalRotation = rotation;
                LocalScale = scale;
            }
        }

        /// <summary>
        /// Range the frames are sampled from. It starts from the task's range in PrepareExportTask,
        /// PrepareExportRange may reset it to the clip's play range, and Export writes it back to
        /// the task after sampling.
        /// </summary>
        private TimeRangeLong _exportRange;
        /// <summary>
        /// Outer key is a root entity guid, inner key is the guid of an entity under that root, and
        /// the value is the skeleton-template name that entity is exported under. InitializeExport
        /// creates it and CreateHierarchy refills it.
        /// </summary>
        private Dictionary<Guid, Dictionary<Guid, string>> _nameMapping { get; set; } = null;
        /// <summary>
        /// Maps an entity guid to a format-specific numeric id that derived classes register;
        /// lookups fall back to 0.
        /// </summary>
        private Dictionary<Guid, ulong> _idMapping = null;
        /// <summary>
        /// Root-motion samples keyed by the guid of the entity in the export list, not of its
        /// retarget root. Filled per export in AddWorldFrameBegin and set to null in
        /// AddWorldFrameEnd.
        /// </summary>
        private Dictionary<Guid, RootMotionData> _rootMotionMap = null;
        /// <summary>
        /// Keyed by the entity in the export list. HandleMeshesInWorld fills it for each retargeted
        /// entity, and it is cleared when HandleMeshesInWorld starts and again in AddWorldFrameEnd.
        /// </summary>
        private readonly Dictionary<Entity, ExportRetargetData> _exportRetargetData = new Dictionary<Entity, ExportRetargetData>();

        protected SerilogILogger logger { get; private set; }
        protected World worldToExport { get; private set; }
        protected PostProcessAnimatorController postProcessController { get; private set; }

        protected System.IProgress<float> progressor { get; private set; }
        protected Entities.Animation.ClipPlayer.IClipPlayer currentExportClip { get; private set; }
        protected ExportTask ExportTask { get; set; }

        /// <summary>
        /// Sub-bands of the overall 0..1 progress: post processing covers 0.05 to 0.30 and the
        /// export itself 0.30 to 1.0. Export sets each pair before its stage runs.
        /// </summary>
        private float _postProcessProgressStart;
        private float _postProcessProgressEnd;
        private float _exportProgressStart;
        private float _exportProgressEnd;

        protected ExporterBase(SerilogILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// After TrySetNewtonRetargetingWorld succeeds, the loop starts at 1 and adds count - 1
        /// further roots, each the first root of a world that ExportOptionsHelper returns for the
        /// skeleton target. With 3 entities it adds 2 roots. GetExportRootEntity later addresses
        /// these roots by a running index.
        /// </summary>
        private void SetupNewtonReplace()
        {
            var count = ExportTask.EntityGuidsToExport.Count();
            // An empty export needs no retargeting roots.
            if (count == 0)
            {
                return;
            }

            // If no retargeting world could be set, the extra roots are not added.
            if (!ExportTask.TrySetNewtonRetargetingWorld())
            {
                return;
            }

            for (var i = 1; i < count; i++)
            {
                var world = ExportOptionsHelper.GetSkeletonRetargetingWorld(ExportTask.Options.SkeletonTarget);
                ExportTask.NewtonRetargetingWorld.AddEntityAsRoot(world.RootEntities[0]);
            }
        }

        /// <summary>
        /// Binds the task to this exporter in a fixed order. The clip is resolved first because the
        /// task range comes from its play range. ExportTask is assigned before SetupNewtonReplace
        /// reads it, and the file name is finished before InitializeExport runs.
        /// </summary>
        private void PrepareExportTask(World world, ExportTask task)
        {
            logger.Information("Preparing export task: {ExportTask}", task.ToString());

            // Only zero or one clip is accepted. With none, post processing and frame sampling are
            // skipped and only the hierarchy and meshes are exported.
            if (task.ClipGuidsToExport.Count() > 1)
            {
                throw new NotSupportedException(
                    $"Trying to export {task.ClipGuidsToExport.Count()} clips - can currently only export none or 1 at a time");
            }
            currentExportClip = task.ClipGuidsToExport.Count() == 1 ? world.GetClipPlayerByID(task.ClipGuidsToExport[0]) : null;

            ExportTask = task;
            // With a clip the range is its play range; without one it is a new default
            // TimeRangeLong.
            ExportTask.Range = currentExportClip?.GetPlayRange() ?? new TimeRangeLong();

            SetupNewtonReplace();

            string fileName = ApplyFilenameRules(s_filenameReplacementRules, ExportTask.FileName);
            // Example: "a/b.fbx" with the UE4 preset becomes "a-b.fbx" and then "a-b_ue4.fbx".
            ExportTask.FileName = AddSkeletonTargetPostfix(fileName, ExportTask.Options.SkeletonPreset);

            InitializeExport(world);

            // assing the export clip on the timeline
            if (currentExportClip != null)
            {
                // Makes the exported clip the world's active clip before post processing and
                // sampling run.
                world.animation.activeClipReference = currentExportClip;
            }

            // range
            _exportRange = new TimeRangeLong(task.Range);
        }

        /// <summary>
        /// Runs the clip through its own post-process controller and maps the controller's 0..1
        /// progress into the 0.05..0.30 band through PostProcessProgressor_onProgressChanged.
        /// Returns at once when no clip is exported.
        /// </summary>
        private void PostProcessClip()
        {
            if (currentExportClip == null)
            {
                return;
            }

            postProcessController = new PostProcessAnimatorController("export Post Process");

            var prog = new Progress<float>();
            prog.ProgressChanged += PostProcessProgressor_onProgressChanged;

            postProcessController.ConnectProgressor(prog);
            postProcessController.EnterClip(currentExportClip);

            // If the controller is still running after EnterClip, it is stopped and waited for, so
            // LeaveClip and Dispose act on an idle controller.
            if (postProcessController.isRunning)
            {
                postProcessController.StopRunning();
                postProcessController.WaitForExit();
            }

            postProcessController.LeaveClip(currentExportClip);


            // Unsubscribing keeps later reports from this controller's progress object away from
            // the exporter's progressor.
            prog.ProgressChanged -= PostProcessProgressor_onProgressChanged;


            postProcessController.Dispose();
        }

        /// <summary>
        /// Public entry point. A null task or world throws ArgumentNullException. A blank file name
        /// or directory, or one with invalid characters, throws IOException before any preparation.
        /// Progress goes to 0.01 after the checks, 0.02 after preparation and 0.05 before post
        /// processing, then covers 0.05..0.30 for post processing and 0.30..1.0 for the export.
        /// </summary>
        public void Export(World world, ExportTask task, IProgress<float> progressor)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            worldToExport = world ?? throw new ArgumentNullException(nameof(world));

            if (string.IsNullOrWhiteSpace(task.FileName))
                throw new System.IO.IOException("Filename is null or empty");

            if (IOHelper.FileNameContainsInvalidCharacters(task.FileName))
                throw new System.IO.IOException($"File name {task.FileName} contains invalid characters.");

            if (string.IsNullOrWhiteSpace(task.ExportDirectory))
                throw new System.IO.IOException("Export directory is null or empty");

            if (IOHelper.PathContainsInvalidCharacters(task.ExportDirectory))
                throw new System.IO.IOException($"Path name {task.ExportDirectory} contains invalid characters.");

            this.progressor = progressor;
            this.progressor?.Report(0.01f);

            PrepareExportTask(world, task);

            this.progressor?.Report(0.02f);

            PrepareExportRange();

            // map transform on all ActorClips inside
            if (currentExportClip != null)
            {
                var clips = currentExportClip.GetClips();
                foreach (var clip in clips)
                {
                    // For Stretch to work, we need to have the root transform set during post processing
                    // otherwise, its being overriden throughout the frames
                    if (clip is ActorClip actorClip)
                    {
                        actorClip.ApplyStoredRootTransform();
                    }
                }
            }

            this.progressor?.Report(0.05f);

            _postProcessProgressStart = 0.05f;
            _postProcessProgressEnd = 0.30f;

            PostProcessClip(); // 25% of progress

            _exportProgressStart = 0.30f;
            _exportProgressEnd = 1.0f;

            Export(); // 70% of progress
        }

        /// <summary>
        /// Replaces each key character with its value, one rule after another, so with the static
        /// rules every '/' and every '\' becomes '-'.
        /// </summary>
        private static string ApplyFilenameRules(Dictionary<char, char> filenameReplacementRules, string dirtyName)
        {
            foreach (var rule in filenameReplacementRules)
            {
                dirtyName = dirtyName.Replace(rule.Key, rule.Value);
            }
            return dirtyName;
        }

        /// <summary>
        /// Puts the preset postfix between the name and the extension and keeps any directory part.
        /// Example: "walk.fbx" with the Mixamo preset gives "walk_mixamo.fbx", and the Default
        /// preset adds nothing. For a bare name Path.GetDirectoryName returns an empty string, and
        /// Path.Combine then returns the new name alone.
        /// </summary>
        private static string AddSkeletonTargetPostfix(string fileName, ExportSkeletonPreset preset)
        {
            var extension = Path.GetExtension(fileName);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            var path = Path.GetDirectoryName(fileName);

            return Path.Combine(path, fileNameWithoutExtension + GetPresetPostfix(preset) + extension);
        }

        /// <summary>
        /// Core pipeline, in order: gather root entities, build nodes, filter mesh visibility, add
        /// meshes and set up retargeting, sample frames when there is a clip and a positive range,
        /// then save the file. Missing task data throws NullReferenceException before any work is
        /// done.
        /// </summary>
        protected virtual void Export()
        {
            if (ExportTask == null)
                throw new NullReferenceException(nameof(ExportTask));

            if (ExportTask.EntityGuidsToExport == null)
                throw new NullReferenceException(nameof(ExportTask.EntityGuidsToExport));

            // Gather root entities to export
            var entities =
                new AllEntitiesWithIdsInWorldEnumerable(worldToExport, ExportTask.EntityGuidsToExport)
                .ToList();

            // Entities come from AllEntitiesWithIdsInWorldEnumerable in its order. That order
            // fixes which retargeting root each Newton entity gets in every later pass.
            CreateHierarchy(entities);

            // 0.30 + 0.70 * 0.05 = 0.335 of total progress.
            this.progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.05f));

            FilterNewtonMeshVisibility(entities);

            this.progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.10f));

            // convert times according to export framerate
            var targetFrameRate = new TimeFrameRate(ExportTask.Options.Framerate);
            // Frame index of the range start at the export rate; for example, a start at 4 seconds
            // at 30 fps gives frame 120.
            int exportStartFrame = _exportRange.start.GetFrame(targetFrameRate);
            // Time passed to AddTransformReferencePose: zero when the animation is shifted to
            // start at zero, otherwise the time of the first exported frame.
            var startTime = ExportTask.Options.StartAnimationAtTimeZero ? Time.zero : new Time(exportStartFrame, targetFrameRate);

            HandleMeshesInWorld(entities, startTime);

            // 0.30 + 0.70 * 0.15 = 0.405, reported 0.001 lower, just below the first per-frame
            // report of 0.405.
            this.progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.15f) - 0.001f);

            // export the clip
            if (currentExportClip != null && _exportRange.nonNegativeDuration > Time.zero)
            {
                var startFrame = exportStartFrame;
                // Both ends are included. A range of frames 120 to 150 gives 31 sampled frames
                // with export indices 0 to 30.
                var endFrame = _exportRange.end.GetFrame(targetFrameRate);

                // AddWorldFrameBegin returns false only for an empty entity list. In that case no
                // frames, no AnimationBegin and no AnimationEnd are produced.
                if (AddWorldFrameBegin(entities, exportStartFrame, endFrame, targetFrameRate))
                {
                    for (int f = exportStartFrame; f <= endFrame; f++)
                    {
                        var worldTime = new TimeLong(f, targetFrameRate.rate);
                        // With StartAnimationAtTimeZero the file time is shifted so the start
                        // frame lands at 0. Frame 150 of a range starting at 120 is then written
                        // at frame 30, one second at 30 fps.
                        var exportTime = ExportTask.Options.StartAnimationAtTimeZero ? new TimeLong(f - startFrame, targetFrameRate.rate) : worldTime;

                        var exportFrameIndex = f - exportStartFrame;

                        // With ExportReferencePose on, export index 0 is left out because
                        // HandleMeshesInWorld already called AddTransformReferencePose for each
                        // root. All later frames are still added.
                        if (!ExportTask.Options.ExportReferencePose || exportFrameIndex != 0)
                        {
                            AddWorldFrame(entities, worldTime, exportTime, exportFrameIndex);
                        }

                        // Reports progress every 30 sampled frames, counted from the range start.
                        // The frame's place in the range maps to 0.15..0.85 of the export band, so
                        // halfway through the range reports 0.30 + 0.70 * 0.5 = 0.65.
                        if ((f - exportStartFrame) % 30 == 0)
                        {
                            var currentProgress = Mathf.Lerp(_exportProgressStart, _exportProgressEnd, Mathf.Lerp(0.15f, 0.85f, Mathf.InverseLerp(exportStartFrame, endFrame, f)));
                            this.progressor?.Report(currentProgress);
                        }
                    }

                    AddWorldFrameEnd(entities);
                }

                // The task's range now holds the range that was actually sampled, including any
                // reset made by PrepareExportRange.
                ExportTask.Range = _exportRange;
            }

            // 0.30 + 0.70 * 0.85 = 0.895, plus 0.001.
            this.progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.85f) + 0.001f);

            SaveToFile();

            this.progressor?.Report(_exportProgressEnd);
        }

        /// <summary>
        /// Maps post-process progress e in 0..1 into the 0.05..0.30 band; e = 0.5 reports 0.175.
        /// </summary>
        private void PostProcessProgressor_onProgressChanged(object sender, float e)
        {
            this.progressor?.Report(Mathf.Lerp(_postProcessProgressStart, _postProcessProgressEnd, e));
        }

        /// <summary>
        /// Executed after hierachy structure created, before any export
        /// </summary>
        protected virtual void CreateNodes(Entity rootEntity, string namespaceName)
        {
        }

        /// <summary>
        /// Executed after all root entities have been added
        /// </summary>
        protected virtual void AnimationPrepare(int startFrame, int numberOfFrames, TimeFrameRate frameRate)
        {
        }

        /// <summary>
        /// Hook for derived formats. Its result tells AddMesh whether a skeleton was exported for
        /// this mesh entity; the base adds nothing and returns false.
        /// </summary>
        protected virtual bool AddMeshSkeletonNodes(Entity entity)
        {
            return false;
        }

        /// <summary>
        /// Called only for mesh entities whose mesh component is visible, with the result of
        /// AddMeshSkeletonNodes.
        /// </summary>
        protected virtual void AddMesh(Entity entity, bool exportSkeleton)
        {
        }

        /// <summary>
        /// Called instead of AddMesh for mesh entities whose mesh component is not visible.
        /// </summary>
        protected virtual void RemoveNode(Entity entity)
        {
        }

        /// <summary>
        /// Called once per export root from HandleMeshesInWorld when ExportReferencePose is set.
        /// zeroTime is zero or the time of the first exported frame.
        /// </summary>
        protected virtual void AddTransformReferencePose(Entity rootEntity, Time zeroTime)
        {

        }

        /// <summary>
        /// Called at the start of an export. Base class handles necessary initialization, derived classed also have to do their own
        /// </summary>
        protected virtual void InitializeExport(World world)
        {
            // Both maps are created anew for each export. CreateHierarchy and
            // TryGetEntityMappedNameOrDefault read _nameMapping without a null check, so an
            // override has to call this base method.
            _nameMapping = new Dictionary<Guid, Dictionary<Guid, string>>();
            _idMapping = new Dictionary<Guid, ulong>();
        }

        /// <summary>
        /// For roots that have a NewtonComponent anywhere below them, adds identity bind-pose
        /// entries for tip entities to the headless, head and faceless head mesh components. Tips
        /// missing from the hierarchy are skipped, and entries already in a snapshot keep their
        /// matrix.
        /// </summary>
        protected virtual void ApplyHierachyChanges(List<Entity> allEntitiesToExport)
        {
            foreach (var rootEntity in allEntitiesToExport)
            {
                if (rootEntity.TryGetComponentInChildren(out NewtonComponent newtonComponent))
                {
                    if (rootEntity.TryGetComponentInChildren(out NewtonHeadlessMeshComponent newtonHeadless))
                    {
                        // Twelve tip names are looked up under the root: five finger tips per hand
                        // and one toe tip per foot.
                        string[] fingerTips = new[]
                        {
                            "RightFinger1Tip",
                            "RightFinger2Tip",
                            "RightFinger3Tip",
                            "RightFinger4Tip",
                            "RightFinger5Tip",
                            "LeftFinger1Tip",
                            "LeftFinger2Tip",
                            "LeftFinger3Tip",
                            "LeftFinger4Tip",
                            "LeftFinger5Tip",
                            "RightToeTip",
                            "LeftToeTip",
                        };

                        foreach (var tip in fingerTips)
                        {
                            Entity tipEntity = null;
                            if (rootEntity.TryFindEntityInHierarchy(tip, out tipEntity))
                            {
                                if (!newtonHeadless.BindPoseSnapshot.Contains(tipEntity))
                                {
                                    // add Newton transforms as bind pose
                                    newtonHeadless.BindPoseSnapshot.Add(tipEntity, Matrix4x4.Identity);
                                }
                            }
                        }
                    }

                    if (rootEntity.TryGetComponentInChildren(out NewtonHeadMeshComponent newtonHead))
                    {
                        Entity headTipEntity = null;
                        if (rootEntity.TryFindEntityInHierarchy("HeadTip", out headTipEntity))
                        {
                            if (!newtonHead.BindPoseSnapshot.Contains(headTipEntity))
                            {
                                // add Newton transforms as bind pose
                                newtonHead.BindPoseSnapshot.Add(headTipEntity, Matrix4x4.Identity);
                            }
                        }
                    }

                    if (rootEntity.TryGetComponentInChildren(out NewtonHeadFacelessMeshComponent newtonHeadFaceless))
                    {
                        Entity headLimitEntity = null;
                        // The faceless head binds the same "HeadTip" entity as the head mesh.
                        if (rootEntity.TryFindEntityInHierarchy("HeadTip", out headLimitEntity))
                        {
                            if (!newtonHeadFaceless.BindPoseSnapshot.Contains(headLimitEntity))
                            {
                                // add Newton transforms as bind pose
                                newtonHeadFaceless.BindPoseSnapshot.Add(headLimitEntity, Matrix4x4.Identity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Naming hook for derived classes; the base returns the name unchanged.
        /// </summary>
        protected virtual string NodeNameConvension(string nodeName)
        {
            return nodeName;
        }

        /// <summary>
        /// Returns the mapped skeleton-template name when the entity's root has a map that contains
        /// the entity, otherwise entity.name. Before InitializeExport the map is null and the
        /// result is entity.name.
        /// </summary>
        protected string GetMappedEntityName(Entity entity)
        {
            if (_nameMapping != null &&
                _nameMapping.TryGetValue(entity.root.guid, out var mapping))
            {
                return mapping.TryGetValue(entity.guid, out var name) ? name : entity.name;
            }

            return entity.name;
        }

        /// <summary>
        /// Returns true with the mapped name when the root has a map and a non-empty name for the
        /// entity. Returns false when the root is mapped but the entity is missing or maps to an
        /// empty string; name then holds whatever the lookup produced. Returns true with
        /// defaultName when the root has no map. Needs _nameMapping from InitializeExport.
        /// </summary>
        protected bool TryGetEntityMappedNameOrDefault(Entity entity, string defaultName, out string name)
        {
            if (_nameMapping.Count > 0 &&
                _nameMapping.TryGetValue(entity.root.guid, out var mapping))
            {
                var containsMappedName = mapping.TryGetValue(entity.guid, out name) && name.Length > 0;

                return containsMappedName;
            }

            name = defaultName;
            return true;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same entity guid is registered twice.
        /// </summary>
        protected void AddMappedEntityId(Entity entity, ulong id)
        {
            _idMapping.Add(entity.guid, id);
        }

        /// <summary>
        /// Returns 0 before InitializeExport and for guids never registered with AddMappedEntityId.
        /// </summary>
        protected ulong GetMappedEntityId(Entity entity) => GetMappedEntityId(entity.guid);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected ulong GetMappedEntityId(Guid entityId)
        {
            if (_idMapping != null)
            {
                return _idMapping.TryGetValue(entityId, out var id) ? id : 0;
            }
            return 0;
        }

        /// <summary>
        /// Checks that every entry is a root, applies root-node naming, records skeleton-template
        /// name maps for humanoid export roots and runs ApplyHierachyChanges. It then detaches each
        /// export root, resets its humanoid to the reference pose and passes it to CreateNodes.
        /// Both loops advance actorIndex only for retargeted entities, so they pick the same
        /// retargeting roots.
        /// </summary>
        private void CreateHierarchy(List<Entity> entities)
        {
            var allEntitiesToExport = new List<Entity>(entities);

            _nameMapping.Clear();

            var namingSet = ConvertExportNameSetToSkeletonTemplate(ExportTask.Options.NamingSet);

            int actorIndex = 0;

            foreach (var rootEntity in allEntitiesToExport)
            {
                if (rootEntity is null)
                    throw new NullReferenceException(nameof(rootEntity));

                // Only roots are accepted; a child entity in the list stops the export with an
                // exception.
                if (!rootEntity.IsRoot())
                    throw new Exception($"{rootEntity.name} is not a root Entity");

                switch (ExportTask.Options.RootNodeNaming)
                {
                    case ExportRootNodeNaming.ACTOR_NAME:
                        // do nothing
                        break;
                    case ExportRootNodeNaming.ROOT:
                        // The ROOT option renames the list entity itself to "Root". For a
                        // retargeted entity the retargeting root keeps its own name.
                        rootEntity.name = "Root";
                        break;
                    default:
                        throw new NotImplementedException(ExportTask.Options.RootNodeNaming.ToString());
                }

                if (GetExportRootEntity(out var exportRoot, rootEntity, actorIndex))
                {
                    actorIndex++;
                }

                // Names are mapped only for non-Default naming sets, and only when the export root
                // itself has a HumanoidComponent. The map is keyed by the root guid of that
                // humanoid's entity, which GetMappedEntityName later looks up through
                // entity.root.guid.
                if (namingSet != SkeletonTemplateResource.SkeletonTemplateType.Default && exportRoot.TryGetComponent(out HumanoidComponent humanoid))
                {
                    var nameMapping = new Dictionary<Guid, string>();
                    HumanoidExtensions.MapSkeletonTemplate(humanoid, namingSet, nameMapping);
                    _nameMapping.Add(humanoid.entity.root.guid, nameMapping);
                }
            }

            ApplyHierachyChanges(allEntitiesToExport);

            actorIndex = 0;
            // With several entities each one gets the namespace "Actor_i" from its list position
            // i, retargeted or not. A single entity gets "mixamorig" for the Mixamo naming set and
            // an empty namespace otherwise.
            bool useNamespace = allEntitiesToExport.Count > 1;
            string mixamoActorName = ExportTask.Options.NamingSet == ExportSkeletonNamingSet.Mixamo ? "mixamorig" : "";
             for (int i = 0; i < allEntitiesToExport.Count; i++)
            {
                if (GetExportRootEntity(out var exportRoot, allEntitiesToExport[i], actorIndex)) actorIndex++;

                // Detaches the export root from any parent before nodes are created from it.
                exportRoot.SetParent(null);

                if (exportRoot.TryGetComponentInChildren<HumanoidComponent>(out var humanoid))
                {
                    humanoid.RestoreToReferencePose();
                }

                CreateNodes(exportRoot, useNamespace ? $"Actor_{i}" : mixamoActorName);
            }
        }

        /// <summary>
        /// Returns the retargeting root and true for an entity that has its own NewtonComponent
        /// while a retargeting world exists; otherwise returns the entity itself and false.
        /// charIndex must count the earlier retargeted entities in the same list, so every caller
        /// increments only on true. For entities [plain, Newton, Newton], the two Newton entities
        /// get roots 0 and 1.
        /// </summary>
        protected bool GetExportRootEntity(out Entity exportRoot, Entity rootEntity, int charIndex)
        {
            exportRoot = rootEntity;

            if (ExportTask.NewtonRetargetingWorld != null)
            {
                if (rootEntity.GetComponent<NewtonComponent>() != null)
                {
                    exportRoot = ExportTask.NewtonRetargetingWorld.RootEntities[charIndex];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Announces the animation to the derived class: AnimationPrepare once, then AnimationBegin
        /// per export root with the frame count. With ExtractRootMotion it also pre-samples root
        /// motion for roots whose export root has a HumanoidComponent. Each call creates a new
        /// _rootMotionMap.
        /// </summary>
        private bool AddWorldFrameBegin(List<Entity> entities, int startFrame, int endFrame, TimeFrameRate frameRate)
        {
            if (entities.Count == 0)
                return false;

            // Inclusive count: frames 0 to 29 give 30 keys.
            int numberOfFrames = endFrame - startFrame + 1;

            AnimationPrepare(startFrame, numberOfFrames, frameRate);

            _rootMotionMap = new Dictionary<Guid, RootMotionData>();

            int index = 0;
            foreach (var rootEntity in entities)
            {
                // Newton replace on entity and export root
                var isRetarget = false;
                if (GetExportRootEntity(out var exportRoot, rootEntity, index))
                {
                    index++;
                    isRetarget = true;
                }

                AnimationBegin(exportRoot, numberOfFrames);

                if (ExportTask.Options.ExtractRootMotion && exportRoot.TryGetComponent(out HumanoidComponent humanoid))
                {
                    // Receives the list entity rather than the export root, because
                    // _exportRetargetData and _rootMotionMap are keyed by it; the humanoid still
                    // belongs to the export root.
                    ExtractRootMotionBegin(rootEntity, humanoid, startFrame, endFrame, frameRate, isRetarget);
                }
            }

            return true;
        }

        protected abstract void AnimationBegin(Entity rootEntity, int numberOfKeys);

        /// <summary>
        /// Plays the whole range once before the real frame loop and records, for each frame, the
        /// hip pose and a ground-level root pose. If the humanoid lacks a hip or either foot,
        /// nothing is recorded, and AddWorldFrame applies no root motion for that root.
        /// </summary>
        private void ExtractRootMotionBegin(Entity rootEntity, HumanoidComponent humanoid, int startFrame, int endFrame, TimeFrameRate frameRate, bool isRetarget)
        {
            // need to setup all the references and trackings
            var hip = humanoid.GetBoneEntity(HumanBodyBone.Hips)?.transform;
            var lFoot = humanoid.GetBoneEntity(HumanBodyBone.LeftFoot)?.transform;
            var rFoot = humanoid.GetBoneEntity(HumanBodyBone.RightFoot)?.transform;

            if (hip != null && lFoot != null && rFoot != null)
            {
                int numberOfFrames = endFrame - startFrame + 1;
                // Captured once before playback from the hip's current rotation and its parent's
                // rotation. Each frame's root rotation is the hip rotation combined with this
                // fixed value.
                var hipInvRot = hip.parent.rotation * hip.rotation.Invert();

                var rootMotionData = new (Vector3 localPosition, Quaternion localRotation, Vector3 localPositionHorizontal, Quaternion localRotationHorizontal)[numberOfFrames];
                int offset = 0;
                for (int f = startFrame; f <= endFrame; f++)
                {
                    var worldTime = new TimeLong(f, frameRate);

                    // playback clip
                    currentExportClip.PlaybackAnimationPass(worldTime);
                    worldToExport.UpdateAllRetargetedCustomCharacters();

                    if (isRetarget)
                    {
                        // Retargeted roots re-run their constraints after every playback pass, so
                        // the hip read below is the retargeted one.
                        _exportRetargetData[rootEntity].Execute();
                    }

                    // create horizontal position/rotation

                    var localPosition = (hip.position + lFoot.position + rFoot.position) * 0.33f;
                    // Ground position is the sum of hip and both feet scaled by 0.33, with Y set
                    // to 0. For example, a hip at (0.3, 0.9, 0.3) and feet at (0, 0.1, 0) and
                    // (0.3, 0.1, 0.6) give (0.198, 0, 0.297).
                    localPosition.Y = 0f;

                    var localRotation = hip.rotation * hipInvRot;

                    // offset runs from 0 to numberOfFrames - 1, matching exportFrameIndex in the
                    // frame loop.
                    rootMotionData[offset++] = (hip.position, hip.rotation, localPosition, localRotation);
                }

                // Keyed by the list entity's guid. Dictionary.Add throws if the same entity
                // appears twice in the list.
                _rootMotionMap.Add(rootEntity.guid, new RootMotionData(rootMotionData));
            }
        }

        /// <summary>
        /// Samples one frame. It plays the clip at worldTime and re-runs the constraints of
        /// retargeted roots, then may swap in the pre-sampled root motion. Each export root then
        /// goes to AddFrame with the export time in milliseconds, and swapped values are restored
        /// afterwards.
        /// </summary>
        private void AddWorldFrame(List<Entity> entities, TimeLong worldTime, TimeLong exportTime, int exportFrameIndex)
        {
            // playback clip
            currentExportClip.PlaybackAnimationPass(worldTime);
            worldToExport.UpdateAllRetargetedCustomCharacters();

            int index = 0;
            foreach (var rootEntity in entities)
            {
                // Newton replace on entity and export root
                if (GetExportRootEntity(out var exportRoot, rootEntity, index))
                {
                    // SetupRetargetConstraints registers every retargeted entity.
                    _exportRetargetData[rootEntity].Execute();

                    ++index;
                }

                TransformComponent tempTransform = null;
                Vector3 tempV = Vector3.Zero;
                Quaternion tempQ = Quaternion.Identity;

                // Root motion is applied only when extraction is on, a sample array exists for
                // this list entity and its export root has a humanoid with a hip.
                if (ExportTask.Options.ExtractRootMotion)
                    if (_rootMotionMap?.ContainsKey(rootEntity.guid) ?? false)
                        if (exportRoot.TryGetComponent(out HumanoidComponent humanoid))
                        {
                            // we need to use temp transform, since parameter transform component is not a reference
                            var hipTransform = humanoid.GetBoneEntity(HumanBodyBone.Hips)?.transform;

                            if (hipTransform != null)
                            {
                                // store the temporary values and replace them with the custom root motion
                                tempTransform = hipTransform.parent;
                                // The hip's parent takes this frame's ground-level root pose; its
                                // previous values are kept in tempV and tempQ.
                                tempV = tempTransform.position;
                                tempQ = tempTransform.rotation;

                                // exportFrameIndex indexes the array filled by
                                // ExtractRootMotionBegin; both start at 0 for the range's first
                                // frame.
                                var customRootMotion = _rootMotionMap[rootEntity.guid].RootMotion[exportFrameIndex];

                                var lFinalPosition = customRootMotion.LocalPosition;
                                var lFinalRotation = customRootMotion.LocalRotation;

                                var lHorizontalPosition = customRootMotion.LocalPositionHorizontal;
                                var lHorizontalRotation = customRootMotion.LocalRotationHorizontal;

                                // Only the Y Euler angle of the derived rotation is used.
                                var eRot = lHorizontalRotation.ToEulerRad();
                                Quaternion yQ;

                                // mannequin rotates root on x axis for some reason, needs to be corrected (yQ = 90 degrees * y rotation)
                                if (ExportTask.Options.SkeletonTarget == ExportSkeletonTarget.MannequinUE4 || ExportTask.Options.SkeletonTarget == ExportSkeletonTarget.MannyUE5)
                                {
                                    // For these two targets the angle is applied as a roll about Z
                                    // and then combined with a -90 degree pitch about X. An angle
                                    // of 0.3 rad thus becomes a 0.3 rad roll on a root turned by
                                    // -90 degrees about X.
                                    yQ = Quaternion.CreateFromYawPitchRoll(0, 0, eRot.Y);
                                    yQ = Quaternion.CreateFromYawPitchRoll(0, -MathF.PI * 0.5f, 0) * yQ;
                                }
                                else
                                {
                                    // correct xz rotation - we only want to rotate on y axis
                                    yQ = Quaternion.CreateFromYawPitchRoll(eRot.Y, 0, 0);
                                }

                                // The parent gets the ground position and the single-axis
                                // rotation, and the hip gets the sampled hip pose. AddFrame
                                // therefore reads the horizontal motion from the parent and the
                                // rest from the hip.
                                tempTransform.position = lHorizontalPosition;
                                tempTransform.rotation = yQ;

                                hipTransform.position = lFinalPosition;
                                hipTransform.rotation = lFinalRotation;
                            }
                        }

                // Frame time is passed in milliseconds; export frame 30 at 30 fps gives 1000.
                AddFrame(exportRoot, exportTime.GetMillisecondsDouble(), exportFrameIndex);

                // restore custom root motion to temp values after frame has been added
                if (tempTransform != null)
                {
                    // Only the parent's position and rotation are put back after AddFrame.
                    tempTransform.position = tempV;
                    tempTransform.rotation = tempQ;
                }
            }


        }

        protected abstract void AddFrame(Entity rootEntity, double time, int frameIndex);

        /// <summary>
        /// Ends each root's animation with AnimationEnd, walking roots in the same order as
        /// AnimationBegin. It then drops the root-motion samples and the retarget data.
        /// </summary>
        private void AddWorldFrameEnd(List<Entity> entities)
        {
            int index = 0;
            foreach (var rootEntity in entities)
            {
                // Newton replace on entity and export root
                if (GetExportRootEntity(out var exportRoot, rootEntity, index)) index++;

                _rootMotionMap = null;

                AnimationEnd(exportRoot);
            }

            // After this clear the retarget constraints are gone; the next export registers them
            // again in HandleMeshesInWorld.
            _exportRetargetData.Clear();
        }

        protected abstract void AnimationEnd(Entity rootEntity);

        /// <summary>
        /// Handles each list entity in turn. It zeroes the root transform, reverts Newton
        /// transforms and restores the reference pose, then adds or removes mesh nodes under the
        /// export root. It poses a Newton skeleton from its actor profile and prepares retargeting
        /// for retargeted entities. Finally it restores the root transform and, if requested, adds
        /// the reference pose.
        /// </summary>
        private void HandleMeshesInWorld(List<Entity> entities, Time zeroTime)
        {
            // Drops retarget data left from an earlier run before SetupRetargetConstraints
            // registers new entries.
            _exportRetargetData.Clear();
            int index = 0;
            foreach (Entity entity in entities)
            {
                MapRootTransform(out var originalRootTransform, entity);

                // restore newton skeleton if needed
                var newton = entity.GetComponentInChildren<NewtonComponent>();
                ActorProfileComponent.RevertNewtonTransforms(newton);

                entity.GetComponentInChildren<HumanoidComponent>()?.RestoreToReferencePose();

                // fetch all components meshes
                var addedList = new List<Entity>();
                // Mesh entities are collected first and handled after the walk ends, so AddMesh
                // and RemoveNode never run during the hierarchy enumeration.
                var isRetarget = GetExportRootEntity(out var exportRoot, entity, index);
                foreach (var child in new AllEntitiesInHierarchyEnumerable(exportRoot))
                {
                    if (child.GetComponentWithInterface<IMeshComponent>() != null)
                        addedList.Add(child);
                }

                foreach (Entity child in addedList)
                {
                    // Skeleton nodes are requested for every mesh entity, visible or not;
                    // visibility only decides between AddMesh and RemoveNode.
                    var exportSkeleton = AddMeshSkeletonNodes(child);

                    if (child.GetComponentWithInterface<IMeshComponent>().Visible)
                    {
                        AddMesh(child, exportSkeleton);
                    }
                    else
                    {
                        RemoveNode(child);
                    }
                }

                if (newton != null && newton.actorProfileComponent != null)
                {
                    // Applies the actor profile and the chosen reference pose, then puts the hip
                    // at leg-length height with identity rotation.
                    newton.actorProfileComponent.ApplyProfileToSkeleton();

                    PutSkeletonInATargetPose(newton.humanoidComponent, ExportTask.Options.ReferencePose);

                    // For example, a leg length of 0.9 places the hip at local (0, 0.9, 0).
                    newton.humanoidComponent?.hip.entity.transform.SetLocalPosition(new Vector3(0f, newton.actorProfileComponent.LegLength(), 0f));
                    newton.humanoidComponent?.hip.entity.transform.SetLocalRotation(Quaternion.Identity);
                }

                // FIX for newton stretch mesh to match wireframe of stretched skeleton
                if (isRetarget)
                {
                    // For stretchable targets the export skeleton copies the Newton skeleton's
                    // bone sizes. The reference hip X and the local Z of the spine and both
                    // shoulders are set to zero.
                    if (ExportOptionsHelper.IsStretchable(ExportTask.Options.SkeletonTarget))
                    {
                        var exportHumanoid = exportRoot.GetComponent<HumanoidComponent>();
                        exportHumanoid.CopySkeletonSizeOf(newton.humanoidComponent);

                        var hipPosition = exportHumanoid.referencePose.HipPosition;
                        hipPosition.X = 0; // fixes ue4 NAN bug for retarget clips
                        exportHumanoid.referencePose.HipPosition = hipPosition;

                        TransformComponent[] normalize = new[] { exportHumanoid.spine.entity.transform, exportHumanoid.leftshoulder.entity.transform, exportHumanoid.rightshoulder.entity.transform };
                        foreach (var t in normalize)
                        {
                            var localPos = t.localPosition;
                            localPos.Z = 0;
                            t.SetLocalPosition(localPos);
                        }
                    }

                    // Registers retarget constraints under the list entity and advances the
                    // retarget index, in step with the other passes.
                    SetupRetargetConstraints(entity, exportRoot, ExportTask.Options.UseAimForThumb, ExportTask.Options.SkeletonTarget);
                    ++index;
                }

                // Restores the original root transform on the list entity and copies it to the
                // export root.
                UnMapRootTransform(entity, originalRootTransform, exportRoot);

                if (ExportTask.Options.ExportReferencePose)
                {
                    // The reference pose is added after the root transform has been restored.
                    AddTransformReferencePose(exportRoot, zeroTime);
                }
            }
        }

        /// <summary>
        /// Poses the humanoid for export. TPose and any unlisted pose use the reference pose, and
        /// the two A-pose variants differ only in the flag passed to MakeAnAPose. A null humanoid
        /// is ignored.
        /// </summary>
        protected void PutSkeletonInATargetPose(HumanoidComponent humanoid, ExportSkeletonPose pose)
        {
            if (humanoid == null) return;
            switch (pose)
            {
                case ExportSkeletonPose.TPose:
                    humanoid.RestoreToReferencePose();
                    break;
                case ExportSkeletonPose.StraightPose:
                    humanoid.MakeAStraightPose();
                    break;
                case ExportSkeletonPose.APoseUE4:
                    humanoid.MakeAnAPose(false);
                    break;
                case ExportSkeletonPose.APoseUE5:
                    humanoid.MakeAnAPose(true);
                    break;
                case ExportSkeletonPose.RelaxTPose:
                    humanoid.MakeARelaxTPose();
                    break;
                default:
                    humanoid.RestoreToReferencePose();
                    break;
            }
        }

        /// <summary>
        /// Saves the root's local position, rotation and scale, then zeroes position and rotation;
        /// scale is left unchanged.
        /// </summary>
        private void MapRootTransform(out TransformData holdTransform, Entity rootEntity)
        {
            // In some export formats root motion is stored as node transforms
            // in order to export avatar/source clip root motion as node root transform we need to remove
            // it before export.
            var rootTempTransform = rootEntity.transform;
            holdTransform = new TransformData(rootTempTransform.localPosition, rootTempTransform.localRotation, rootTempTransform.localScale);
            rootTempTransform.SetLocalPosition(Vector3.Zero);
            rootTempTransform.SetLocalRotation(Quaternion.Identity);
        }

        /// <summary>
        /// Writes all three saved values back on the list entity and, when given, on the export
        /// root. For non-retargeted entities both are the same entity.
        /// </summary>
        private void UnMapRootTransform(Entity rootEntity, TransformData holdTransform, Entity exportRoot = null)
        {
            // When the entity root has been exported, all instance modifiers have been executed leaving it identical to exportRoot. 
            // Any relevant instance modifications need to be copied to the exportRoot again.
            var rootTempTransform = rootEntity.transform;
            rootTempTransform.SetLocalPosition(holdTransform.LocalPosition);
            rootTempTransform.SetLocalRotation(holdTransform.LocalRotation);
            rootTempTransform.SetLocalScale(holdTransform.LocalScale);

            if (exportRoot != null)
            {
                var exportTransform = exportRoot.transform;
                exportTransform.SetLocalPosition(holdTransform.LocalPosition);
                exportTransform.SetLocalRotation(holdTransform.LocalRotation);
                exportTransform.SetLocalScale(holdTransform.LocalScale);
            }
        }

        /// <summary>
        /// Builds a humanoid constraint from the list entity's humanoid to the export root's
        /// humanoid, adds a face constraint when both sides have a face, and registers them under
        /// the list entity. The path names "*MainTarget*" and "SourceChar" must match the names of
        /// the AnimatableReference entries that Execute receives.
        /// </summary>
        private void SetupRetargetConstraints(Entity rootEntity, Entity exportRoot, bool useAimForThumb, ExportSkeletonTarget skeletonTarget)
        {
            // HACK:
            // While this is a humanoid constraint, it will not be exported as constraint within GLTF
            // It will only happen that the default export root transform of the Humanoid constraint will stored as node transform representing the avatar root motion.
            // These transforms maps to the instance root because we instance all the data on the target skeleton.
            // Hence the root transform of the instance is the same as the root transform of this constraint.

            var humanoidConstraint = new HumanoidRetargetingConstraint();
            // Adds or reuses the export root's skin configuration, with roll extraction on and
            // thumb aiming as requested.
            var rscc = exportRoot.AddComponentIfNotExist<RetargetedSkinConfigurationsComponent>();
            rscc.configurations.UseRollExtraction = true;
            rscc.configurations.UseAimForThumb = useAimForThumb;
            humanoidConstraint.OptimizedEvaluation = false;

            var origH = rootEntity.GetComponentInChildren<HumanoidComponent>();
            var retargetedH = exportRoot.GetComponentInChildren<HumanoidComponent>();

            // Copy retargeted root, as it will be overriden in the richclipplayer loop, otherwise
            retargetedH.hip.entity.transform.SetLocalPosition(origH.hip.entity.transform.localPosition);
            retargetedH.hip.entity.transform.SetLocalRotation(origH.hip.entity.transform.localRotation);

            var aAnimatable = exportRoot.GetComponentInChildren<AnimatableComponent>();
            var bAnimatable = rootEntity.GetComponentInChildren<AnimatableComponent>();
            humanoidConstraint.constrainedComponent.SetPath("*MainTarget*", aAnimatable.GetPathForComponent(retargetedH));
            humanoidConstraint.sourceComponent.SetPath("SourceChar", bAnimatable.GetPathForComponent(origH));

            List<BaseAnimatableReference> animatableReferences = new List<BaseAnimatableReference>()
        {
             new AnimatableReference("*MainTarget*",aAnimatable),
             new AnimatableReference("SourceChar",bAnimatable),
        };

            // Each supported skeleton target selects its face mesh type. Any other target throws
            // ArgumentOutOfRangeException before anything is registered.
            MeshBaseComponent exportFaceMesh;
            switch (skeletonTarget)
            {
                case ExportSkeletonTarget.Newton: exportFaceMesh = exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(); break;
                case ExportSkeletonTarget.Stickton3Spines: exportFaceMesh = exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(); break;
                case ExportSkeletonTarget.Stickton4Spines: exportFaceMesh = exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(); break;
                case ExportSkeletonTarget.MannequinUE4: exportFaceMesh = exportRoot.GetComponentInChildren<MannequinHeadFaceMeshComponent>(); break;
                case ExportSkeletonTarget.MannyUE5: exportFaceMesh = exportRoot.GetComponentInChildren<MannyHeadFaceMeshComponent>(); break;
                default: throw new ArgumentOutOfRangeException(skeletonTarget.ToString());
            }

            Entity headface = null;
            FaceRetargetingConstraint exportFaceConstraint = default;
            // Retarget data is always registered; the face constraint is added only when the
            // source has "Newton_HeadFace" and the target also has a face mesh.
            if (rootEntity.TryFindEntityInHierarchy("Newton_HeadFace", out headface))
            {
                // The source face mesh is read from the "Newton_HeadFace" entity.
                var targetFaceMesh = headface.GetComponent<NewtonHeadMeshComponent>();

                if (exportFaceMesh != null)
                {
                    exportFaceConstraint = new FaceRetargetingConstraint();
                    exportFaceConstraint.constrainedComponent.SetPath("*MainTarget*", aAnimatable.GetPathForComponent(exportFaceMesh));
                    exportFaceConstraint.sourceComponent.SetPath("SourceChar", bAnimatable.GetPathForComponent(targetFaceMesh));
                }
            }

            var exportRetargetData = new ExportRetargetData(humanoidConstraint, exportFaceConstraint, animatableReferences.ToArray());
            // Dictionary.Add throws if the same list entity is set up twice without a clear in
            // between.
            _exportRetargetData.Add(rootEntity, exportRetargetData);
        }

        /// <summary>
        /// Walks up through the parents; returns true when target is the entity itself or one of
        /// its ancestors.
        /// </summary>
        private static bool IsChildOfInHierarchy(Entity entity, Entity target)
        {
            if (entity == target) return true;
            if (entity.parent == null) return false;
            return IsChildOfInHierarchy(entity.parent, target);
        }

        /// <summary>
        /// Sets mesh visibility from ExportMesh and ExportFace. On retargeted roots each body mesh
        /// follows ExportMesh and each face mesh follows ExportFace. The plain head shows only when
        /// its body shows and the face is off, so with both options on the body and face show but
        /// the plain head is hidden. Non-retargeted Newton roots use their own show switches; every
        /// MeshBaseComponent under other entities follows ExportMesh.
        /// </summary>
        private void FilterNewtonMeshVisibility(List<Entity> exportEntitiesList)
        {
            //for all IMeshComponents (set the visibility based on the export task)
            int index = 0;
            foreach (var ex in exportEntitiesList)
            {
                if (GetExportRootEntity(out var exportRoot, ex, index))
                {
                    var humanBody = exportRoot.GetComponentInChildren<SticktonBodyMeshComponent>();
                    var humanHead = exportRoot.GetComponentInChildren<SticktonHeadMeshComponent>();
                    var humanHeadFace = exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>();
                    if (humanBody != null) humanBody.Visible = ExportTask.Options.ExportMesh;
                    if (humanHead != null) humanHead.Visible = humanBody.Visible && !ExportTask.Options.ExportFace;
                    if (humanHeadFace != null) humanHeadFace.Visible = ExportTask.Options.ExportFace;

                    var mannequinBody = exportRoot.GetComponentInChildren<MannequinBodyMeshComponent>();
                    var mannequinHead = exportRoot.GetComponentInChildren<MannequinHeadMeshComponent>();
                    var mannequinHeadFace = exportRoot.GetComponentInChildren<MannequinHeadFaceMeshComponent>();
                    if (mannequinBody != null) mannequinBody.Visible = ExportTask.Options.ExportMesh;
                    if (mannequinHead != null) mannequinHead.Visible = mannequinBody.Visible && !ExportTask.Options.ExportFace;
                    if (mannequinHeadFace != null) mannequinHeadFace.Visible = ExportTask.Options.ExportFace;

                    var mannyBody = exportRoot.GetComponentInChildren<MannyBodyMeshComponent>();
                    var mannyHead = exportRoot.GetComponentInChildren<MannyHeadMeshComponent>();
                    var mannyHeadFace = exportRoot.GetComponentInChildren<MannyHeadFaceMeshComponent>();
                    if (mannyBody != null) mannyBody.Visible = ExportTask.Options.ExportMesh;
                    if (mannyHead != null) mannyHead.Visible = mannyBody.Visible && !ExportTask.Options.ExportFace;
                    if (mannyHeadFace != null) mannyHeadFace.Visible = ExportTask.Options.ExportFace;

                    // Advances only for retargeted entities, as in every other pass.
                    index++;
                }
                else if (ex.TryGetComponent(out NewtonComponent component))
                {
                    component.SetShowNewtonFace(ExportTask.Options.ExportFace);
                    component.SetShowNewtonBody(ExportTask.Options.ExportMesh);
                }
                else
                {
                    foreach (var mesh in ex.GetComponentsInChildren<MeshBaseComponent>())
                    {
                        mesh.Visible = ExportTask.Options.ExportMesh;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each naming set to the template type of the same name; an unmapped value throws
        /// NotImplementedException.
        /// </summary>
        private static SkeletonTemplateResource.SkeletonTemplateType ConvertExportNameSetToSkeletonTemplate(ExportSkeletonNamingSet skeletonNameSet)
        {
            return skeletonNameSet switch
            {
                ExportSkeletonNamingSet.Default => SkeletonTemplateResource.SkeletonTemplateType.Default,
                ExportSkeletonNamingSet.HumanIK => SkeletonTemplateResource.SkeletonTemplateType.HumanIK,
                ExportSkeletonNamingSet.Mixamo => SkeletonTemplateResource.SkeletonTemplateType.Mixamo,
                ExportSkeletonNamingSet.UE => SkeletonTemplateResource.SkeletonTemplateType.UE,
                ExportSkeletonNamingSet.Biped => SkeletonTemplateResource.SkeletonTemplateType.Biped,
                _ => throw new NotImplementedException(skeletonNameSet.ToString()),
            };
        }

        /// <summary>
        /// File-name postfix for each preset. Default adds none, and an unmapped value throws
        /// NotImplementedException.
        /// </summary>
        private static string GetPresetPostfix(ExportSkeletonPreset preset)
        {
            return preset switch
            {
                ExportSkeletonPreset.Default => "",
                ExportSkeletonPreset.HumanIK => "_hik",
                ExportSkeletonPreset.Mixamo => "_mixamo",
                ExportSkeletonPreset.UE4 => "_ue4",
                ExportSkeletonPreset.UE5 => "_ue5",
                ExportSkeletonPreset.Biped => "_biped",
                ExportSkeletonPreset.Custom => "_custom",
                _ => throw new NotImplementedException(preset.ToString()),
            };
        }
        /// <summary>
        /// Creates the export directory and picks a free path unless overwriting is allowed, then
        /// passes the path to the derived SaveToFile. Example: if "walk.fbx" exists, "walk (1).fbx"
        /// is tried, then "walk (2).fbx", until one is free.
        /// </summary>
        private string SaveToFile()
        {
            if (ExportTask is null)
                throw new NullReferenceException(nameof(ExportTask));

            if (ExportTask.Verbose)
                logger.Information($"Exporter attempting to save file {ExportTask.FileName} as {ExportTask.Options.Format} to path {ExportTask.ExportDirectory}");

            // Directory.CreateDirectory also creates missing parent directories and does nothing
            // if the directory exists.
            Directory.CreateDirectory(ExportTask.ExportDirectory);

            string filepath = GetFullFilePath(true);

            filepath = IOHelper.SanitizePath(filepath);

            bool alwaysOverride = ExportTask.Options.OverrideExistingFiles;
            if (!alwaysOverride && IOHelper.FileExists(filepath))
            {
                // Base path without its extension. Each candidate gets " (n)" appended and the
                // format's extension put back.
                var path = Path.ChangeExtension(GetFullFilePath(includeExtension: false), null);

                int n = 0;
                do
                {
                    n++;

                    filepath = $"{path} ({n})";
                    filepath = Path.ChangeExtension(filepath, GetFileExtension());
                    filepath = IOHelper.SanitizePath(filepath);
                } while (IOHelper.FileExists(filepath));
            }

            SaveToFile(filepath);

            return filepath;
        }

        protected abstract void SaveToFile(string finalFilePath);

        /// <summary>
        /// Starts from ExportTask.FilePath and swaps in the format's extension when requested and
        /// non-blank. For example, "out/walk.tmp" with "glb" becomes "out/walk.glb".
        /// </summary>
        internal string GetFullFilePath(bool includeExtension)
        {
            string filepath = ExportTask.FilePath;
            string extension = GetFileExtension();

            if (includeExtension && !string.IsNullOrWhiteSpace(extension))
                filepath = Path.ChangeExtension(filepath, extension);

            return filepath;
        }

        protected abstract string GetFileExtension();

        /// <summary>
        /// Falls back to the clip's full play range when the task has no range or the copied range
        /// lasts zero seconds; a non-empty range is kept.
        /// </summary>
        private void PrepareExportRange()
        {
            if (currentExportClip == null)
                return;

            if (ExportTask.Range == null || _exportRange.duration.GetSeconds() == 0)
            {
                _exportRange.SetStart(currentExportClip.GetPlayRangeStartTime());
                _exportRange.SetEnd(currentExportClip.GetPlayRangeEndTime());
            }
        }

        /// <summary>
        /// Only releases the world reference.
        /// </summary>
        public virtual void Dispose()
        {
            worldToExport = null;
        }
    }
}
