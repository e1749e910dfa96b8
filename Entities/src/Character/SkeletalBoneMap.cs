/*
 * Holds a serializable mapping from integer indices to humanoid bones, with a parallel
 * index-to-name table; Add writes both under the same key and Clone copies both entry by entry.
 */
using System.Collections.Generic;

using MessagePack;
using EntityTypes.Animation;

namespace Entities.Character
{
    [MessagePackObject]
    public class SkeletalBoneMap : ICharacterMap, System.ICloneable
    {
        [IgnoreMember]
        public int count => humanBodyBoneMap.Count;

        [Key("humanBodyBoneMap")]
        private Dictionary<int, HumanBodyBone> humanBodyBoneMap;

        [Key("namingMap")]
        private Dictionary<int, string> namingMap;

        /// <summary>
        /// Stores the given dictionaries without copying, so later changes by the caller show
        /// through.
        /// </summary>
        public SkeletalBoneMap(Dictionary<int, HumanBodyBone> humanBodyBoneMap, Dictionary<int, string> namingMap)
        {
            this.humanBodyBoneMap = humanBodyBoneMap;
            this.namingMap = namingMap;
        }

        public SkeletalBoneMap()
        {
            humanBodyBoneMap = new Dictionary<int, HumanBodyBone>();
            namingMap = new Dictionary<int, string>();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException for an index already present; the bone map is
        /// written before the name map.
        /// </summary>
        public void Add(int index, HumanBodyBone humanBodyBone, string name)
        {
            humanBodyBoneMap.Add(index, humanBodyBone);
            namingMap.Add(index, name);
        }

        /// <summary>
        /// Returns false with a default bone when the index is missing.
        /// </summary>
        public bool GetHumanBodyBone(int index, out HumanBodyBone humanBodyBone)
        {
            return humanBodyBoneMap.TryGetValue(index, out humanBodyBone);
        }

        public bool GetName(int index, out string name)
        {
            return namingMap.TryGetValue(index, out name);
        }

        /// <summary>
        /// New dictionaries are built, so adding to the clone leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            var humanBoneDict = new Dictionary<int, HumanBodyBone>();
            var namingDict = new Dictionary<int, string>();

            foreach (var entry in humanBodyBoneMap)
                humanBoneDict.Add(entry.Key, entry.Value);

            foreach (var entry in namingMap)
                namingDict.Add(entry.Key, entry.Value);

            return new SkeletalBoneMap(humanBoneDict, namingDict);
        }
    }
}
