/*
 * Carries one skeletal frame: a frame number and an array of joints, each with its own id, parent
 * id, rotation and position, serialized with MessagePack.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.LiveInput
{
    [MessagePackObject()]
    public class SkeletalFrameComponent : EntityComponent
    {
        [IgnoreMember]
        public override string Name => internalName;
        [IgnoreMember]
        public override string FriendlyName => Name + " Component";

        /// <summary>
        /// Serialized under "ComponentName"; Name returns it and FriendlyName appends " Component",
        /// so the default reads "SkeletalFrameComponent Component".
        /// </summary>
        [Key("ComponentName")]
        private string internalName { get; set; } = "SkeletalFrameComponent";

        [Key("frameNumber")][AnimationTarget("frameNumber", true, false, false)][ExposedProperty("Frame Number")]
        public int frameNumber;

        [Key("joints")][DynamicListAnimationTarget("joints", "id", false, false)][ExposedProperty("joints")]
        public JointData[] joints;

        /// <summary>
        /// Joints are serialized with their property names as keys.
        /// </summary>
        [MessagePackObject(true)]
        public class JointData
        {
            [AnimationTarget("id", true, false, false)]
            public int id { get; set; }
            [AnimationTarget("parentId", true, false, false)]
            public int parentId { get; set; }
            [AnimationTarget("rotation", true, false, false)]
            public Quaternion rotation { get; set; }
            [AnimationTarget("position", true, false, false)]
            public Vector3 position { get; set; }
        }
    }
}
