/*
 * Holds one frame of vision tracking output. It has flags for which parts were detected, point
 * arrays for pose, hands and face, a hip position, foot contacts and head rotation. MessagePack
 * serializes it with property names as keys. CopyFrom copies another frame's values into this one.
 */
using EntityTypes.LiveInputFrames;
using MessagePack;
using System.Numerics;

namespace Entities.Connection
{
    /// <summary>
    /// true makes MessagePack use member names as keys, so no Key attributes are needed.
    /// </summary>
    [MessagePackObject(true)]
    public class VisionInputFrame : BaseLiveInputFrame
    {
        public bool HasPose { get; set; }
        public bool HasLeftHand { get; set; }
        public bool HasRightHand { get; set; }
        public bool HasFace { get; set; }
        public bool HasHipPosition { get; set; }

        public Vector3[] PosePositions { get; set; }
        public Vector3[] LeftHandPositions { get; set; }
        public Vector3[] RightHandPositions { get; set; }
        public Vector3[] FacePositions { get; set; }
        public Vector3 HipPosition { get; set; }

        public bool LeftFootContact { get; set; }
        public bool RightFootContact { get; set; }

        public Quaternion HeadRotation { get; set; }


        public override void CopyFrom(EntityTypes.ICopyable copyable)
        {
            // The source must be a VisionInputFrame; any other type makes src null and the next
            // line throws.
            VisionInputFrame src = copyable as VisionInputFrame;

            this.HasPose = src.HasPose;
            this.HasLeftHand = src.HasLeftHand;
            this.HasRightHand = src.HasRightHand;
            this.HasFace = src.HasFace;
            this.HasHipPosition = src.HasHipPosition;

            // A null source array leaves this frame's own array as it was.
            if (src.PosePositions != null)
            {
                // A new array of the source's length is allocated whenever the references differ,
                // so the frames end up with separate arrays of equal length; only when both
                // already point to the same array is it reused.
                if (PosePositions == null || PosePositions != src.PosePositions)
                    this.PosePositions = new Vector3[src.PosePositions.Length];
                System.Array.Copy(src.PosePositions, this.PosePositions, src.PosePositions.Length);
            }

            if (src.LeftHandPositions != null)
            {
                if (LeftHandPositions == null || LeftHandPositions != src.LeftHandPositions)
                    this.LeftHandPositions = new Vector3[src.LeftHandPositions.Length];
                System.Array.Copy(src.LeftHandPositions, this.LeftHandPositions, src.LeftHandPositions.Length);
            }

            if (src.RightHandPositions != null)
            {
                if (RightHandPositions == null || RightHandPositions != src.RightHandPositions)
                    this.RightHandPositions = new Vector3[src.RightHandPositions.Length];
                System.Array.Copy(src.RightHandPositions, this.RightHandPositions, src.RightHandPositions.Length);
            }

            if (src.FacePositions != null)
            {
                if (FacePositions == null || FacePositions != src.FacePositions)
                    this.FacePositions = new Vector3[src.FacePositions.Length];
                System.Array.Copy(src.FacePositions, this.FacePositions, src.FacePositions.Length);
            }

            this.HipPosition = src.HipPosition;
            this.LeftFootContact = src.LeftFootContact;
            this.RightFootContact = src.RightFootContact;

            this.HeadRotation = src.HeadRotation;
        }
    }
}
