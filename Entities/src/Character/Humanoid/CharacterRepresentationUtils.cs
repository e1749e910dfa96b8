/*
 * Picks a humanoid bone mapping for an imported hierarchy and turns it into a characterized,
 * T-posed rig. FindBestCharacterView asks every supplied representation for a view of the root's
 * direct children and keeps the best valid one. RemoveUnrelatedEntities detaches sibling entities
 * whose skinned meshes are not bound under the chosen skeleton. Characterize applies the chosen
 * view to a HumanoidComponent and, if the stored pose is not a T-pose, tries two A-pose
 * corrections and keeps the better one. The methods are static and share only the logger.
 */
using System.Collections.Generic;
using Entities.Abstractions.Helper;

using Entities.Components;
using Serilog;

namespace Entities.Character.Humanoid
{
    public static class CharacterRepresentationUtils
    {
        private static readonly ILogger _logger = Entities.Abstractions.Helper.Logger.GetLogger()
                    .ForContext(typeof(CharacterRepresentationUtils));

        public static ICharacterView FindBestCharacterView(Entity rootEntity, 
                    IEnumerable<ICharacterRepresentation> boneMaps)
        {
            ICharacterView bestView = null;
            int bestNumberOfBonesMapped = 0;
            for (int i = 0; i < rootEntity.childCount; i++)
            {
                // Once any child has produced a valid view the search stops, so the first
                // qualifying child wins even if a later child would map more bones; within that
                // child every representation in boneMaps is tried.
                if (bestView != null)
                {
                    break;
                }

                Entity childEntity = rootEntity.GetChild(i);
                _logger.Debug("[ImportCustomCharacter] inspecting child entity {entity}",
                    childEntity);

                foreach (ICharacterRepresentation boneMap in boneMaps)
                {
                    ICharacterView characterView = boneMap.GetNewView(childEntity);
                    if (characterView.IsValid()
                        && characterView.AreRequiredBonesMapped())
                    {
                        int numberOfBonesMapped =
                            characterView.GetNumberOfBonesMapped();
                        // The strict less-than keeps the earlier representation on a tie; e.g.
                        // views mapping 25, 30 and 30 bones yield the first 30-bone view.
                        if (bestView == null || bestNumberOfBonesMapped < numberOfBonesMapped)
                        {
                            _logger.Debug("[ImportCustomCharacter] found new best view {view}",
                                characterView);
                            bestView = characterView;
                            bestNumberOfBonesMapped = numberOfBonesMapped;
                        }
                    }
                }
            }
            // Null when root has no children or when no view is valid with all required bones
            // mapped.
            return bestView;
        }

        /// <summary>
        /// Only direct children of root are examined; target itself is kept, as is any child whose
        /// skinned mesh is rooted at or under target.
        /// </summary>
        public static void RemoveUnrelatedEntities(Entity root, Entity target)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Entity child = root.GetChild(i);
                if (child == target || IsRelated(target, child))
                {
                    continue;
                }
                _logger.Debug("[ImportCustomCharacter] stripping away {entity}", child);
                child.SetParent(null, false);
                // Detaching removes the child from root, so the next child moves into this index
                // and the decrement makes the loop examine it.
                i--;
            }
        }

        private static bool IsRelated(Entity target, Entity child)
        {
            // Only the first MeshComponent found in child or its descendants is checked, and it
            // counts only if it is skinned and has a root bone.
            if (child.TryGetComponentInChildren(out MeshComponent meshComponent))
            {
                if (meshComponent.IsSkinnedMesh && meshComponent.rootBone != null)
                {
                    if (meshComponent.rootBone.entity == target 
                        || meshComponent.rootBone.IsChildOf(target.transform))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool Characterize(
                    HumanoidComponent humanoidComponent, ICharacterView characterView,
                    out string statusText)
        {
            // A null view means FindBestCharacterView found no candidate, reported as false with a
            // reason.
            if (characterView == null)
            {
                statusText = "No valid character was found";
                return false;
            }

            // The mapping must be applied before CheckBoneMappingStatus so the status reflects
            // this view.
            characterView.ApplyRepresentation();
            humanoidComponent.CheckBoneMappingStatus();

            if (humanoidComponent.status == HumanoidComponent.Status.ERROR)
            {
                statusText = "Failed to characterize the imported hierarchy!";
                return false;
            }

            // Stores the imported pose so each A-pose trial below can be undone with
            // RestoreToReferencePose.
            humanoidComponent.SetAsReferencePose();

            if (!humanoidComponent.IsTPose(out _))
            {
                // try as a-pose
                humanoidComponent.BackTransformFromAPoseToTPose();
                bool tryFirstTPose = humanoidComponent.IsTPose(out float tPoseScoreFirst);
                humanoidComponent.RestoreToReferencePose();

                // try reverse a-pose
                humanoidComponent.BackTransformFromAPoseToTPose(true);
                bool tryLastTPose = humanoidComponent.IsTPose(out float tPoseScoreLast);
                humanoidComponent.RestoreToReferencePose();

                if (!tryFirstTPose && !tryLastTPose)
                {
                    humanoidComponent.RestoreToReferencePose(
                        ); // as before this process is a destructive process
                    statusText = "The reference pose is not recognized!";
                    return false;
                }

                // The reversed correction is chosen when only it passes, or when both pass and its
                // score is not higher than the first; e.g. scores 0.2 (first) and 0.3 (reversed)
                // pick the non-reversed correction, while equal scores pick the reversed one.
                humanoidComponent.BackTransformFromAPoseToTPose(
                    tryLastTPose && !(tryFirstTPose && tPoseScoreFirst < tPoseScoreLast));
                // The corrected pose replaces the stored reference pose.
                humanoidComponent.SetAsReferencePose();
            }

            statusText = $"Bone map {characterView}";
            return true;
        }
    }
}
