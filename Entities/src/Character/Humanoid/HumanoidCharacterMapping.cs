/*
 * Holds a static table that groups humanoid bones into body parts, each listing its bones in chain
 * order, with the finger parts flagged optional. Two lookups scan that table in list order and
 * return the first part that contains a given bone, as either the part's index or the part object.
 * The instance class carries no state of its own.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid
{
    public class HumanoidCharacterMapping
    {
        private const string STATUS_BONES_NOT_ASSIGNED = "Required Bones Are Not Assigned";
        private const string STATUS_REF_POSE_NOT_SET = "Please Update The Reference Pose";
        private const string STATUS_READY = "Ready";
        #region STATIC INFO

        /// <summary>
        /// readonly only stops the field from being reassigned; the list, and each part's settable
        /// rules list, can still be changed by any caller, and every user of this table sees that
        /// change. Within a part, bones run from the body outward: Spine, Spine1, Spine2, Chest for
        /// the spine, and shoulder to hand for the arms. This order is what makes GetFirstElement
        /// and GetLastElement return the ends of a chain. Thumbs list three bones and the other
        /// fingers list four.
        /// </summary>
        public static readonly List<HumanBodyPart> bodyParts = new List<HumanBodyPart>
        {
            new HumanBodyPart(HumanBodyPartIndex.HIPS, new List<HumanBodyBone> { HumanBodyBone.Hips }),
            new HumanBodyPart(HumanBodyPartIndex.SPINE, new List<HumanBodyBone>
                { HumanBodyBone.Spine, HumanBodyBone.Spine1, HumanBodyBone.Spine2, HumanBodyBone.Chest }),
            new HumanBodyPart(HumanBodyPartIndex.NECK, new List<HumanBodyBone> { HumanBodyBone.Neck }),
            new HumanBodyPart(HumanBodyPartIndex.HEAD, new List<HumanBodyBone> { HumanBodyBone.Head }),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHAND, new List<HumanBodyBone>
            {
                HumanBodyBone.LeftShoulder, HumanBodyBone.LeftUpperArm,
                HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand
            }),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHAND, new List<HumanBodyBone>
            {
                HumanBodyBone.RightShoulder, HumanBodyBone.RightUpperArm,
                HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand
            }),
            new HumanBodyPart(HumanBodyPartIndex.LEFTLEG, new List<HumanBodyBone>
            {
                HumanBodyBone.LeftUpperLeg, HumanBodyBone.LeftLowerLeg,
                HumanBodyBone.LeftFoot, HumanBodyBone.LeftToes
            }),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTLEG, new List<HumanBodyBone>
            {
                HumanBodyBone.RightUpperLeg, HumanBodyBone.RightLowerLeg,
                HumanBodyBone.RightFoot, HumanBodyBone.RightToes
            }),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHANDTHUMB, new List<HumanBodyBone>
            {
                HumanBodyBone.Left_thumb_1, HumanBodyBone.Left_thumb_2,
                HumanBodyBone.Left_thumb_3
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHANDINDEX, new List<HumanBodyBone>
            {
                HumanBodyBone.Left_index_1, HumanBodyBone.Left_index_2,
                HumanBodyBone.Left_index_3, HumanBodyBone.Left_index_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHANDMIDDLE, new List<HumanBodyBone>
            {
                HumanBodyBone.Left_middle_1, HumanBodyBone.Left_middle_2,
                HumanBodyBone.Left_middle_3, HumanBodyBone.Left_middle_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHANDRING, new List<HumanBodyBone>
            {
                HumanBodyBone.Left_ring_1, HumanBodyBone.Left_ring_2,
                HumanBodyBone.Left_ring_3, HumanBodyBone.Left_ring_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.LEFTHANDPINKY, new List<HumanBodyBone>
            {
                HumanBodyBone.Left_little_1, HumanBodyBone.Left_little_2,
                HumanBodyBone.Left_little_3, HumanBodyBone.Left_little_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDTHUMB, new List<HumanBodyBone>
            {
                HumanBodyBone.Right_thumb_1, HumanBodyBone.Right_thumb_2,
                HumanBodyBone.Right_thumb_3
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDINDEX, new List<HumanBodyBone>
            {
                HumanBodyBone.Right_index_1, HumanBodyBone.Right_index_2,
                HumanBodyBone.Right_index_3, HumanBodyBone.Right_index_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDMIDDLE, new List<HumanBodyBone>
            {
                HumanBodyBone.Right_middle_1, HumanBodyBone.Right_middle_2,
                HumanBodyBone.Right_middle_3, HumanBodyBone.Right_middle_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDRING, new List<HumanBodyBone>
            {
                HumanBodyBone.Right_ring_1, HumanBodyBone.Right_ring_2,
                HumanBodyBone.Right_ring_3, HumanBodyBone.Right_ring_4
            }, optional: true),
            new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDPINKY, new List<HumanBodyBone>
            {
                HumanBodyBone.Right_little_1, HumanBodyBone.Right_little_2,
                HumanBodyBone.Right_little_3, HumanBodyBone.Right_little_4
            }, optional: true)
        };

        /// <summary>
        /// Does a linear scan over every part. For example, Spine2 misses HIPS, then is found at
        /// index 2 of SPINE, so SPINE is returned. A bone that no part lists returns NONE.
        /// </summary>
        public static HumanBodyPartIndex GetBoneBodyPartIndex(HumanBodyBone bone)
        {
            foreach (var part in bodyParts)
            {
                var indx = part.nodes.FindIndex(e => e == bone);

                if (indx >= 0)
                {
                    return part.bodyPart;
                }
            }

            return HumanBodyPartIndex.NONE;
        }

        /// <summary>
        /// Uses the same scan as GetBoneBodyPartIndex but returns the shared part instance, so
        /// changes made to it affect the static table. Returns null when no part lists the bone,
        /// and callers must check for that.
        /// </summary>
        public static HumanBodyPart GetBodyPart(HumanBodyBone bone)
        {
            foreach (var part in bodyParts)
            {
                var indx = part.nodes.FindIndex(e => e == bone);

                if (indx >= 0)
                {
                    return part;
                }
            }

            return null;
        }

        #endregion

        public HumanoidCharacterMapping()
        {
        }
    }
}
