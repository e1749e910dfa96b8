using System.Numerics;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// The state of a MonkeyFoot that changes while playing: lock state, the last four lock or
    /// unlock frames, snapping and the contact points. Copied whole into and out of snapshots.
    /// </summary>
    public struct MonkeyFootRuntimeData
    {
        public bool locked;
        public int lockframe0;
        public int lockframe1;
        public int lockframe2;
        public int lockframe3;
        public bool snap;
        public float snapSpacing;
        public Vector3 localCollisionPoint;
        public Vector3 worldCollisionPoint;
    }
}
