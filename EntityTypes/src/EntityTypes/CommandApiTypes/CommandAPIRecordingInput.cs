using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Start or stop recording, from the command API or a trigger message; time is a timecode
    /// "HH:MM:SS:FF" at frameRate, read into timeSpan by UpdateTimeSpan.
    /// </summary>
    [Serializable]
    public class CommandAPIRecordingInput
    {
        [JsonProperty(PropertyName = "filename")]
        public string filename { get; set; }

        [JsonProperty(PropertyName = "time")]
        public string time { get; set; }

        [JsonProperty(PropertyName = "frame_rate")]
        public float frameRate { get; set; } = 100f;

        [JsonProperty(PropertyName = "back_to_live")]
        public bool backToLive { get; set; }

        [JsonIgnore]
        public bool isStart { get; set; }

        [JsonIgnore]
        public int packetId { get; set; }

        [JsonIgnore]
        public int processId { get; set; }

        [JsonIgnore]
        public TimeSpan timeSpan { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Reads time into timeSpan; false when it is not a timecode of up to four numeric parts
        /// (a missing time gives zero and true).
        /// </summary>
        public bool UpdateTimeSpan()
        {
            timeSpan = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(time))
                return true;

            var parts = time.Split(':');
            if (parts.Length > 4)
                return false;
            var values = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out values[4 - parts.Length + i]) || values[4 - parts.Length + i] < 0)
                    return false;
            }
            double rate = frameRate > 0 ? frameRate : 100d;
            if (values[1] > 59 || values[2] > 59 || values[3] >= Math.Ceiling(rate))
                return false;
            timeSpan = new TimeSpan(values[0], values[1], values[2]) + TimeSpan.FromSeconds(values[3] / rate);
            return true;
        }

        public override string ToString() => $"{(isStart ? "start" : "stop")} {filename} {time}";
    }
}
