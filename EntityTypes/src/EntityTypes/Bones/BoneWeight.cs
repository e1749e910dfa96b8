/*
 * Holds up to four bone influences as parallel weight and bone-index pairs, serialized with
 * MessagePack under string keys equal to the member names. GetWeight and GetBoneIndex let callers
 * loop over slots 0 to 3 instead of naming each field.
 */
using System;
using MessagePack;

namespace EntityTypes.Bones
{
    [MessagePackObject]
    public struct BoneWeight
    {
        [Key("weight0")]
        public float weight0 { get; set; }
        [Key("weight1")]
        public float weight1 { get; set; }
        [Key("weight2")]
        public float weight2 { get; set; }
        [Key("weight3")]
        public float weight3 { get; set; }
        [Key("boneIndex0")]
        public int boneIndex0 { get; set; }
        [Key("boneIndex1")]
        public int boneIndex1 { get; set; }
        [Key("boneIndex2")]
        public int boneIndex2 { get; set; }
        [Key("boneIndex3")]
        public int boneIndex3 { get; set; }

        /// <summary>
        /// Slot i pairs with GetBoneIndex(i); any index outside 0 to 3, negatives included, throws
        /// ArgumentException rather than returning a default.
        /// </summary>
        public float GetWeight(int i)
        {
            if (i == 0) return weight0;
            if (i == 1) return weight1;
            if (i == 2) return weight2;
            if (i == 3) return weight3;

            throw new ArgumentException(string.Format("Given index '{0}' is out of range.", i));
        }

        public int GetBoneIndex(int i)
        {
            if (i == 0) return boneIndex0;
            if (i == 1) return boneIndex1;
            if (i == 2) return boneIndex2;
            if (i == 3) return boneIndex3;

            throw new ArgumentException(string.Format("Given index '{0}' is out of range.", i));
        }
    }
}
