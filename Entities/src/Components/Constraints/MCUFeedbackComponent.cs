/*
 * Reads the world rotation of the entity that owns the referenced MCU sensor component and the
 * world rotation of this component's own entity. It then builds the rotation that leads from the
 * first to the second. HandleSecondPass ignores its time argument and returns at once while
 * Enabled is false or the reference resolves to no component.
 */
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// This component is to be replaced by constraints in LACS
    /// </summary>
    [Obsolete("This is to be replaced by Constraints in LACS")]
    public class MCUFeedbackComponent : DependableEntityComponent
    {
        #region -- Properties --
        #region -- Public --

        /// <summary>
        /// Sensor whose owning entity supplies the first rotation. It is serialized under the
        /// string key "target" and shown in the editor as "Target".
        /// </summary>
        [Key("target"), ExposedProperty("Target")]
        public ComponentReference<MCUSensorComponent> target { get; private set; } = new ComponentReference<MCUSensorComponent>();

        [Key("enabled"), ExposedProperty("Enabled")]
        public bool Enabled = true;
        #endregion
        #region -- Override --

        [IgnoreMember]
        public override string FriendlyName => "MCU Feedback";
        #endregion
        #endregion
        #region -- Methods --
        #region -- Public --

        public void HandleSecondPass(float time)
        {
            // The null check comes before any dereference of target.component, so an unassigned
            // reference ends the pass instead of throwing.
            if (!Enabled || target.component == null) return;

            Quaternion targetWorldRotation = target.component.entity.transform.rotation;
            Quaternion myRotation = entity.transform.rotation;

            Quaternion worldRotation = WorldRotation(targetWorldRotation, myRotation);
        }
        #endregion
        #region -- Private --

        /// <summary>
        /// Returns to * Inverse(from). Multiplying that result by from on the right gives back to,
        /// because Inverse(from) * from is the identity.
        /// </summary>
        private static Quaternion WorldRotation(Quaternion from, Quaternion to)
        {
            return to * Quaternion.Inverse(from);
        }
        #endregion
        #endregion
    }
}
