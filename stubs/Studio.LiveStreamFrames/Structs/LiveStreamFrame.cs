// Stands in for the live-streaming library's frame structs. The layout is the stand-in's own
// format, not the real wire format: one JSON object a frame (sent in parts, as StudioFrameStreamer
// says at its top), for example
// {"frame":12,"time":3.2,"entities":[{"name":"Actor","parent":null,"position":[0,1,0],"rotation":[0,0,0,1]}]}
// positions in world space, rotations as quaternions x, y, z, w.
using System.Collections.Generic;

namespace Studio.LiveStreamFrames.Structs
{
    public class LiveStreamFrame
    {
        public long frame { get; set; }
        public double time { get; set; }
        public List<LiveStreamEntity> entities { get; set; } = new List<LiveStreamEntity>();
    }

    public class LiveStreamEntity
    {
        public string name { get; set; }
        public string parent { get; set; }
        public float[] position { get; set; }
        public float[] rotation { get; set; }
    }
}
