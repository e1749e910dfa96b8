using System.Numerics;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// The face landmark points of one recorded frame, with the frame count and rate of the
    /// recording it belongs to.
    /// </summary>
    public class FaceLandmarksSnapshot
    {
        public int frameIndex;
        public int frameCount;
        public float frameRate;
        public Vector3[] points;
    }
}
