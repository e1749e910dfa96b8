using System;
using System.Collections.Generic;
using EntityTypes.Animation;
using Entities.Components;
using Entities.Enumerators;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Base class for direct form of character representation that uses GameObject hierarchies to drive the character via skinned mesh renderers.
    /// <para>This type can also be used to other character representation mapping that contain SkinnedMeshRenderers and bone definitions that map to humanoid bones (ex: AccuRig style).</para>
    /// </summary> 
    public abstract class BaseDirectCharacterRepresentation : ICharacterRepresentation
    {
        /// <summary>
        /// The Hips entry of the returned map must be present: GetNewView reads it before any other
        /// entry to locate the pelvis and the shared prefix.
        /// </summary>
        protected abstract HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap();

        /// <summary>
        /// This view is meant to be used for best effort mapping bones to skinned mesh renderers.
        /// </summary>
        public class CustomCharacterRepresentationView : ICharacterView
        {
            private readonly Entity _hierarchy;
            /// <summary>
            /// Each bone holds at most one entity. A bone that finds no match simply has no entry
            /// here.
            /// </summary>
            internal readonly Dictionary<HumanBodyBone, Entity> map = new Dictionary<HumanBodyBone, Entity>();
            /// <summary>
            /// Starts true. It turns false only when the pelvis is not found or when two entities
            /// match the same bone.
            /// </summary>
            private bool _isValid = true;
            
            public CustomCharacterRepresentationView(Entity hierarchy) => _hierarchy = hierarchy;

            public Entity GetHierarchy() => _hierarchy;
            public int GetNumberOfBonesMapped() => map.Count;
            public bool IsValid() => _isValid;
            internal bool IsBoneMapped(HumanBodyBone bone) => map.ContainsKey(bone);
            internal void SetIsNotValid() => _isValid = false;

            /// <summary>
            /// Copies every mapped bone onto the nearest HumanoidComponent at or above the
            /// hierarchy. It throws when no such component exists. A view with missing bones, or
            /// one marked not valid, is still applied as it stands.
            /// </summary>
            public void ApplyRepresentation()
            {
                if (_hierarchy.TryGetComponentInParent<HumanoidComponent>(out HumanoidComponent component))
                {
                    foreach (var kvp in map)
                    {
                        component.SetBoneEntityReference(kvp.Key, kvp.Value, false);
                    }
                }
                else
                    throw new HumanoidComponentNotFoundException();
            }
        }
        
        public ICharacterView GetNewView(Entity hierarchy)
        {
            // The null check comes first so that a missing hierarchy fails before the bone map is
            // read or any enumeration starts.
            if (hierarchy == null) throw new ArgumentNullException(nameof(hierarchy));

            var boneMap = GetHumanoidCharacterBoneMap();
            
            var representationView = new CustomCharacterRepresentationView(hierarchy);

            //Look for pelvis
            string pelvisName = boneMap[HumanBodyBone.Hips];
            (var searchedPelvisEntity,string bonePrefix) = LookForPelvisAndNamespace(hierarchy, pelvisName);

            //Failed to find appropriate hierarchy
            if(searchedPelvisEntity == null)
            {
                // With no pelvis there is no known prefix, so the view is returned empty and
                // marked not valid.
                representationView.SetIsNotValid();
                return representationView;
            }

            //Brute force search for all bone assignments
            var entityEnumerable = new AllEntitiesInHierarchyEnumerable(hierarchy);
            // Every entity is tested against every bone, so the cost grows with entity count × 69.
            foreach (var goi in entityEnumerable)
            {
                //Comparing meshes, skip comparing them to avoid extra computations
                if(goi.GetComponent<MeshComponent>() != null)
                    continue;

                // Walks bone values 0 through 68 in enum order. Because of the break below, each
                // entity is given only the first bone whose name it matches.
                for (int i = 0; i < 69; i++)
                {
                    var currentBone = (HumanBodyBone)i;

                    //Skip Unknown bone
                    if (currentBone == HumanBodyBone.Unknown)
                        continue;

                    string targetGOName = goi.name;

                    // add prefix to animation target name, if pelvisName has a prefix
                    var targetBoneMatchName = string.IsNullOrEmpty(bonePrefix) ? boneMap[currentBone] : bonePrefix + boneMap[currentBone];
                    // Example: with prefix "22nd_character_" and Spine01 stored as
                    // "CC_Base_Spine01", the name tested is "22nd_character_CC_Base_Spine01".
                    if (!EntityMatchesBone(targetGOName, targetBoneMatchName, boneMap.matchingPattern))
                        continue;

                    // A second entity matching a bone that is already taken stops the search at
                    // once. The view is marked not valid and keeps only the bones mapped so far.
                    if (representationView.map.ContainsKey(currentBone))
                    {
                        //Collision on map when duplicate bone names are found
                        representationView.SetIsNotValid();
                        return representationView;
                    }

                    representationView.map[currentBone] = goi;
                    // Leaves the bone loop so that a single entity never fills two bones.
                    break;
                }
            }

            return representationView;
        }
        
        internal static bool EntityMatchesBone(string entityName, string boneName, HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern)
        {
            // A null bone name counts as no match, whatever the pattern.
            if (boneName == null)
                return false;
            
            // Every pattern ignores letter case. A pattern value not listed here never matches.
            return matchingPattern switch
            {
                HumanoidCharacterBoneMap.NameMatchingPattern.Exact => entityName.Equals(boneName, StringComparison.InvariantCultureIgnoreCase),
                HumanoidCharacterBoneMap.NameMatchingPattern.Contains => entityName.IndexOf(boneName, StringComparison.InvariantCultureIgnoreCase) >= 0,
                HumanoidCharacterBoneMap.NameMatchingPattern.Pre => entityName.StartsWith(boneName, StringComparison.InvariantCultureIgnoreCase),
                HumanoidCharacterBoneMap.NameMatchingPattern.Post => entityName.EndsWith(boneName, StringComparison.InvariantCultureIgnoreCase),
                _ => false
            };
        }
        
        /// <summary>
        /// Returns the first entity that has children and whose name contains the pelvis name,
        /// together with the text in front of that name. Returns null and an empty prefix when no
        /// such entity exists.
        /// </summary>
        internal static (Entity, string) LookForPelvisAndNamespace(Entity hierarchy, string pelvisName)
        {
            // convert to lowercase
            var pelvisLowercase = pelvisName.ToLowerInvariant();
            
            // Select all entities in the hierarchy.
            var allEntitiesInHierarchyEnumerable = new AllEntitiesInHierarchyEnumerable(hierarchy);
            foreach (var goi in allEntitiesInHierarchyEnumerable)
            {
                // Entities without children are skipped, so a leaf whose name happens to contain
                // the pelvis name is never taken as the pelvis.
                if (goi.childCount == 0)
                    continue;
                
                //Check for the pelvis bone, possibly with a prefix (ex:Hips,22nd_character_Hips)
                if (EntityMatchesBone(goi.name.ToLowerInvariant(), pelvisLowercase, HumanoidCharacterBoneMap.NameMatchingPattern.Contains))
                {
                    //Exact match found
                    if (goi.name.ToLowerInvariant().CompareTo(pelvisLowercase) == 0)
                    {
                        // An exact name match ends the search at once with an empty prefix, and no
                        // child check is made.
                        return (goi, string.Empty);
                    }
                    
                    //Match with some form of prefix 
                    //This assumes that all the bones share a common prefix
                    //Ex: 22nd_character_Hips
                    //Ex: 22nd_character_Spine01
                    
                    var indexOfAvatarRoot = goi.name.ToLowerInvariant().IndexOf(pelvisLowercase);
                    // The prefix is everything before the first occurrence of the pelvis name.
                    // Example: "22nd_character_Hips" with "hips" gives index 15 and the prefix
                    // "22nd_character_".
                    var prefix = goi.name.AsSpan(0, indexOfAvatarRoot);

                    // Check all children entities start with "22nd_character_"
                    bool allStartsWith = true;
                    for (int i = 0; i < goi.childCount; i++)
                    {
                        var child = goi.GetChild(i);
                        // This span comparison is ordinal and case sensitive, unlike the
                        // case-insensitive name match used above it.
                        if (!child.name.AsSpan().StartsWith(prefix))
                        {
                            allStartsWith = false;
                            break;
                        }
                    }

                    // If even one child lacks the prefix, this entity is rejected and the search
                    // moves on to later entities.
                    if (allStartsWith)
                    {
                        // Found a match
                        return (goi, prefix.ToString());
                    }
                }
            }

            //No hierarchy match was found
            return (null, string.Empty);
        }
    }
}
