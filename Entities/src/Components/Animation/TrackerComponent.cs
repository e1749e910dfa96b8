/*
 * Exposes a tracker's position, rotation, attachment bone and a driven flag for editing. Every
 * member is IgnoreMember, so none of it is serialized.
 */
using Entities.Persistence;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;

namespace Entities.Components.Animation
{
    [MessagePackObject]
    public class TrackerComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "TrackerState Component";

        [IgnoreMember, ExposedProperty("position")] public Vector3 Position { get; set; } = Vector3.Zero;
        [IgnoreMember, ExposedProperty("rotation")] public Quaternion Rotation { get; set; } = Quaternion.Identity;
        /// <summary>
        /// Defaults to the hip, so a new tracker is attached to the hip bone until it is changed.
        /// </summary>
        [IgnoreMember, ExposedProperty("attachment_bone")] public EntityTypes.Animation.HumanBodyBone AttachmentBone { get; set; } = EntityTypes.Animation.HumanBodyBone.Hip;
        [IgnoreMember, ExposedProperty("is_driven")] public bool IsDriven = false;
    }
}
