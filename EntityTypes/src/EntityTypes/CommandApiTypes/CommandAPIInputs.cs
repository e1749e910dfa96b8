/*
 * Data classes that Newtonsoft.Json fills from command API request bodies, each property bound to
 * a snake_case key by JsonProperty; the classes hold values only and check nothing, and the
 * ToString overrides give short text for logs.
 */
using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPILiveStreamInput
    {
        /// <summary>
        /// The initializer makes a body without "enabled" deserialize to false, and ToString then
        /// prints "False".
        /// </summary>
        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; } = false;

        public override string ToString()
        {
            return $"{Enabled}";
        }
    }

    /// <summary>
    /// The sections the info command lists: device ids, clips, actors and characters.
    /// </summary>
    [Serializable]
    public class CommandAPIInfoInput
    {
        /// <summary>
        /// Each flag left out of the JSON stays at the bool default false, so an empty object
        /// requests no section.
        /// </summary>
        [JsonProperty(PropertyName = "devices_info")]
        public bool DoDevicesInfo { get; set; }

        [JsonProperty(PropertyName = "clips_info")]
        public bool DoClipsInfo { get; set; }

        [JsonProperty(PropertyName = "actors_info")]
        public bool DoActorsInfo { get; set; }

        [JsonProperty(PropertyName = "characters_info")]
        public bool DoCharactersInfo { get; set; }
    }

    [Serializable]
    public class CommandAPIPlaybackInput
    {
        [JsonProperty(PropertyName = "is_playing")]
        public bool IsPlaying { get; set; }
        
        [JsonProperty(PropertyName = "current_time")]
        public double CurrentTime { get; set; }
        
        [JsonProperty(PropertyName = "playback_speed")]
        public float PlaybackSpeed { get; set; }
        
        [JsonProperty(PropertyName = "change_flag")]
        public CommandAPIPlaybackChange ChangeFlag { get; set; }
        
        /// <summary>
        /// Example: IsPlaying true, CurrentTime 2.5 and PlaybackSpeed 1 print "True, 2.5, 1 (…)"
        /// with the ChangeFlag value in the brackets; number formatting follows the current
        /// culture.
        /// </summary>
        public override string ToString() =>
            $"{IsPlaying}, {CurrentTime}, {PlaybackSpeed} ({ChangeFlag})";
    }

    [Serializable]
    public class CommandAPIPoseInput
    {
        [JsonProperty(PropertyName = "name")] 
        public string Name { get; set; }

        [JsonProperty(PropertyName = "mode")]
        public PoseInputMode Mode { get; set; }

        [JsonProperty(PropertyName = "space")] 
        public PoseCoordSpace CoordSpace { get; set; }

        public override string ToString() => $"{Name} ({Mode}, {CoordSpace})";
    }

    [Serializable]
    public class CommandAPIResetActorInput
    {
        /// <summary>
        /// The lower-case deviceID property is what the "device_id" key fills.
        /// </summary>
        [JsonProperty(PropertyName = "device_id")]
        public string deviceID { get; set; }
    }
}
