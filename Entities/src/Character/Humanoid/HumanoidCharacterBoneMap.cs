/*
 * Stores which scene name each humanoid bone is mapped to, together with a name-matching mode, for
 * MessagePack serialization. Only the dictionary and the matching mode are serialized, under the
 * string keys "map" and "NameMatchingPattern". Bones, Count and boneMap are unserialized views
 * over that same dictionary. The indexer returns null for an unmapped bone, and assigning through
 * it adds or replaces an entry.
 */
using System.Collections.Generic;
using EntityTypes.Animation;
using MessagePack;

namespace Entities.Character.Humanoid
{
    [MessagePackObject(keyAsPropertyName: false)]
    public class HumanoidCharacterBoneMap : ICharacterMap
    {
        [IgnoreMember] public IEnumerable<HumanBodyBone> Bones => map.Keys;
        [IgnoreMember] public int Count => map.Count;
        [IgnoreMember] public IReadOnlyDictionary<HumanBodyBone, string> boneMap => map;

        [Key("map")] private Dictionary<HumanBodyBone, string> map = new Dictionary<HumanBodyBone, string>();
        [Key("NameMatchingPattern")] public NameMatchingPattern matchingPattern { get; set; } = NameMatchingPattern.Exact;

        public HumanoidCharacterBoneMap(NameMatchingPattern matchingPattern, Dictionary<HumanBodyBone, string>  map)
        {
            this.matchingPattern = matchingPattern;
            // The dictionary reference is stored as given, so later changes the caller makes to it
            // are visible through this map.
            this.map = map;
        }
        
        public HumanoidCharacterBoneMap()
        {
            map = new Dictionary<HumanBodyBone, string>();
        }

        [IgnoreMember]
        public string this[HumanBodyBone humanBodyBone]
        {
            get => map.TryGetValue(humanBodyBone, out var value) ? value : null;
            set => map[humanBodyBone] = value;
        }

        public enum NameMatchingPattern
        {
            Exact, Contains, Pre, Post
        }
    }
}
