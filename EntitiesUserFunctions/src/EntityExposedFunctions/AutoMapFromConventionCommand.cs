/*
 * Automaps a humanoid's bones to entities using one of three conventions, and can be undone by
 * restoring the full earlier mapping. The constructor snapshots every enumerated bone, storing
 * mapped bones with their entity id and unmapped ones with an empty Guid. Do runs the chosen
 * convention's automap, then snapshots the resulting mapping into doValues. Undo and Redo pass the
 * old or new snapshot to SynchronizeMapping instead of running the automap again, so Redo needs a
 * prior Do, since the new snapshot exists only after Do.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Connection;
using EntityTypes.Animation;

namespace EntitiesUserFunctions.Commands.EntityExposedFunctions
{
    public class AutoMapFromConventionCommand : ICommand
    {
        /// <summary>
        /// Built in the constructor, so it reflects the mapping from before any automap.
        /// </summary>
        private HumanoidComponent.BoneToEntityReference[] oldBoneToEntityReferences;
        /// <summary>
        /// Set only by Do; Redo applies whatever it holds.
        /// </summary>
        private HumanoidComponent.BoneToEntityReference[] newBoneToEntityReferences;
        private readonly HumanoidComponent humanoidComponent;
        private readonly Convention convention;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; }

        public AutoMapFromConventionCommand(HumanoidComponent humanoidComponent, Convention convention)
        {
            this.humanoidComponent = humanoidComponent;
            // The path is named after SynchronizeMapping, the method that both Undo and Redo use
            // to apply a snapshot.
            doPath = undoPath = SerializedPropertyChange.BuildPath(humanoidComponent.TotalPath, nameof(HumanoidComponent.SynchronizeMapping));
            this.convention = convention;

            var list = new List<HumanoidComponent.BoneToEntityReference>();

            // Bones not mapped yet are listed with an empty Guid, so Undo clears the mappings the
            // auto-map adds instead of leaving them.
            foreach (var bone in new HumanBodyBoneBaseEnumerator())
            {
                // Mapped bones are skipped here and added in the next loop with their entity, so
                // no bone is listed twice.
                if (humanoidComponent.entitybones.ContainsKey(bone)) continue;
                list.Add(new HumanoidComponent.BoneToEntityReference
                {
                    bone = bone,
                    entityReferenceGUID = new Guid()
                });
            }
            // Mapped bones follow the unmapped ones, so each enumerated bone appears exactly once:
            // unmapped in the first loop, mapped in this one.
            foreach (var keyValue in humanoidComponent.entitybones)
            {
                list.Add(new HumanoidComponent.BoneToEntityReference()
                {
                    bone = keyValue.Key,
                    entityReferenceGUID = keyValue.Value.entityId
                });
            }

            oldBoneToEntityReferences = list.ToArray();
            undoValues = new object[] { oldBoneToEntityReferences };
        }

        public bool Do()
        {
            if (humanoidComponent == null)
            {
                return false;
            }

            // An unknown convention throws before the mapping is touched.
            switch (convention)
            {
                case Convention.Jalvorix:
                    humanoidComponent.AutoMapFromJalvorixConvention();
                    break;
                case Convention.MotionLibrary:
                    humanoidComponent.AutoMapFromMotionLibraryConvention();
                    break;
                case Convention.HumanIK:
                    humanoidComponent.AutoMapFromHumanIKConvention();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Unlike the constructor's snapshot, this one holds only bones that are mapped after
            // the automap, with no empty entries.
            var list = new List<HumanoidComponent.BoneToEntityReference>();
            foreach (var keyValue in humanoidComponent.entitybones)
            {
                list.Add(new HumanoidComponent.BoneToEntityReference()
                {
                    bone = keyValue.Key,
                    entityReferenceGUID = keyValue.Value.entityId
                });
            }

            newBoneToEntityReferences = list.ToArray();

            doValues = new object[] { newBoneToEntityReferences };
            
            return true;
        }

        public bool Undo()
        {
            if (humanoidComponent == null)
            {
                return false;
            }

            // Applies the full earlier snapshot, including the empty entries for bones that were
            // unmapped.
            humanoidComponent.SynchronizeMapping(oldBoneToEntityReferences);

            return true;
        }

        public bool Redo()
        {
            if (humanoidComponent == null)
            {
                return false;
            }

            // The stored result is reapplied instead of rerunning the automap, so Redo reproduces
            // exactly what Do produced.
            humanoidComponent.SynchronizeMapping(newBoneToEntityReferences);

            return true;
        }

        /// <summary>
        /// Selects which automap method Do calls; any other value makes Do throw.
        /// </summary>
        public enum Convention
        {
            Jalvorix,
            MotionLibrary,
            HumanIK,
        }
    }
}
