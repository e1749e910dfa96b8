/*
 * Live frame holding a skeleton's joint ids, parent ids and joint rotations and positions, each
 * stored as separate per-component arrays. CopyFrom fills this frame from another one while
 * keeping its own arrays when their lengths already match, so a frame can be refilled repeatedly
 * without new allocations. SetDefinitionFlag writes the base class's isDefinition flag.
 */
using System;

namespace EntityTypes.LiveInputFrames
{
    public class SkeletalInputFrame : BaseLiveInputFrame
    {
        public int frameNumber { get; set; }
        public int[] jointIds { get; set; }
        public int[] parentJointIds { get; set; }
        public float[] rotationsX { get; set; }
        public float[] rotationsY { get; set; }
        public float[] rotationsZ { get; set; }
        public float[] rotationsW { get; set; }
        public float[] positionsX { get; set; }
        public float[] positionsY { get; set; }
        public float[] positionsZ { get; set; }

        
        public void SetDefinitionFlag(bool value)
        {
            isDefinition = value;
        }

        /// <summary>
        /// copyable must be a SkeletalInputFrame: with any other type the as-cast gives null and
        /// reading frame.frameNumber throws, after base.CopyFrom has already run.
        /// </summary>
        public override void CopyFrom(ICopyable copyable)
        {
            base.CopyFrom(copyable);
            SkeletalInputFrame frame = copyable as SkeletalInputFrame;
            frameNumber = frame.frameNumber;
            // Joint and parent ids are optional in the source: when they are null, this frame
            // keeps its own arrays unchanged instead of being cleared.
            if (frame.jointIds != null)
            {
                // An array is reallocated only when missing or of another length; otherwise its
                // elements are overwritten in place.
                if (jointIds == null || jointIds.Length != frame.jointIds.Length)
                {
                    jointIds = new int[frame.jointIds.Length];
                }
                Array.Copy(frame.jointIds, jointIds, frame.jointIds.Length);
            }
            
            if (frame.parentJointIds != null)
            {
                if (parentJointIds == null || parentJointIds.Length != frame.parentJointIds.Length)
                {
                    parentJointIds = new int[frame.parentJointIds.Length];
                }
                Array.Copy(frame.parentJointIds, parentJointIds, frame.parentJointIds.Length);
            }
            
            // Rotation and position arrays have no null check, so the source must have all seven;
            // each is sized separately. Example: with rotationsX of length 20 and a source of
            // length 24, a new float[24] is made and all 24 values are copied.
            if (rotationsX == null || rotationsX.Length != frame.rotationsX.Length)
                rotationsX = new float[frame.rotationsX.Length];
            Array.Copy(frame.rotationsX, rotationsX, frame.rotationsX.Length);
            
            if (rotationsY == null || rotationsY.Length != frame.rotationsY.Length)
                rotationsY = new float[frame.rotationsY.Length];
            Array.Copy(frame.rotationsY, rotationsY, frame.rotationsY.Length);
            
            if (rotationsZ == null || rotationsZ.Length != frame.rotationsZ.Length)
                rotationsZ = new float[frame.rotationsZ.Length];
            Array.Copy(frame.rotationsZ, rotationsZ, frame.rotationsZ.Length);
            
            if (rotationsW == null || rotationsW.Length != frame.rotationsW.Length)
                rotationsW = new float[frame.rotationsW.Length];
            Array.Copy(frame.rotationsW, rotationsW, frame.rotationsW.Length);
            
            if (positionsX == null || positionsX.Length != frame.positionsX.Length)
                positionsX = new float[frame.positionsX.Length];
            Array.Copy(frame.positionsX, positionsX, frame.positionsX.Length);
            
            if (positionsY == null || positionsY.Length != frame.positionsY.Length)
                positionsY = new float[frame.positionsY.Length];
            Array.Copy(frame.positionsY, positionsY, frame.positionsY.Length);
            
            if (positionsZ == null || positionsZ.Length != frame.positionsZ.Length)
                positionsZ = new float[frame.positionsZ.Length];
            Array.Copy(frame.positionsZ, positionsZ, frame.positionsZ.Length);
        }
    }
}
