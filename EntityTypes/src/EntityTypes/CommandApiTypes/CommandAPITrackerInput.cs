/*
 * Carries one tracker's JSON command input and resolves its bone name into a HumanBodyBone.
 * Callers must run UpdateBoneAttached after deserializing for boneAttachedIndex to reflect
 * boneAttached. The name-to-bone map that the method builds on first use is static and shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes.Animation;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPITrackerInput
    {
        [JsonProperty(PropertyName = "device_id")]
        public string deviceID { get; set; }
        [JsonProperty(PropertyName = "bone_attached")]
        public string boneAttached { get; set; }
        [NonSerialized]
        private HumanBodyBone _boneAttachedIndex;
        [JsonProperty(PropertyName = "position")]
        public Vector3 position { get; set; }
        [JsonProperty(PropertyName = "rotation")]
        public Quaternion rotation { get; set; }
        [JsonProperty(PropertyName = "timeout")]
        public float timeout { get; set; }
        [JsonProperty(PropertyName = "is_query_only")]
        public bool isQueryOnly { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Json.NET uses the name actorGuid as it stands.
        /// </summary>
        public Guid actorGuid { get; set; }

        [NonSerialized]
        private static Dictionary<string, HumanBodyBone> s_boneAttachedMap;

        public HumanBodyBone boneAttachedIndex
        {
            get => _boneAttachedIndex;
            set => _boneAttachedIndex = value;
        }

        public bool UpdateBoneAttached()
        {
            // Resets to HIPS first, so a null or empty boneAttached yields HIPS and a true result.
            boneAttachedIndex = HumanBodyBone.HIPS;
            if (!string.IsNullOrEmpty(boneAttached))
            {
                if (s_boneAttachedMap == null)
                {
                    s_boneAttachedMap = new Dictionary<string, HumanBodyBone>();
                    // Every name of the 69 bone slots (values 0 to 68) is mapped, in either spelling.
                    foreach (var name in Enum.GetNames(typeof(HumanBodyBone)))
                    {
                        var bone = Enum.Parse<HumanBodyBone>(name);
                        if (bone >= HumanBodyBone.HIPS && bone < HumanBodyBone.LAST)
                            s_boneAttachedMap.Add(name, bone);
                    }
                }

                // The lookup is exact and case-sensitive. On a miss the out argument still writes
                // the enum's default value into _boneAttachedIndex before false is returned, which
                // replaces the HIPS set above.
                if (!s_boneAttachedMap.TryGetValue(boneAttached, out _boneAttachedIndex))
                {
                    return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            return $"{deviceID}, {boneAttached}, {position}, {rotation}, {timeout}";
        }
    }
}
