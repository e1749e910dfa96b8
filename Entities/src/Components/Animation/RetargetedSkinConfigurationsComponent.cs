/*
 * Holds per-skin humanoid retargeting settings: a nested configuration object plus two position
 * offsets. Changes that go through the Syncable methods are identified by the string constants
 * beside them. Those strings and TotalPath, which is built from the entity path and this
 * component's guid, address the component for synchronization. The nested class raises
 * onRetargetingConfigurationUpdated after each Reset or CopyFrom, so listeners learn of bulk
 * changes. Single fields assigned directly raise no event.
 */
using Entities.Connection;
using Entities.Synchronization;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;

namespace Entities.Components.Animation
{
    [MessagePackObject]
    public class RetargetedSkinConfigurationsComponent : EntityComponent, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// These strings name operations in synchronization, so changing a value breaks agreement
        /// with any peer that still uses the old one.
        /// </summary>
        public const string SET_CONFIGURATION = "set-config";
        [Syncable(SET_CONFIGURATION)]
        public void SetConfigurationsFrom(RetargetingConfigurations other) => configurations.CopyFrom(other);

        public const string RESET_CONFIGURATION = "reset-config";
        /// <summary>
        /// Zeroes both offsets and resets the configuration. The configuration's reset raises its
        /// update event once, after all fields have been set.
        /// </summary>
        [Syncable(RESET_CONFIGURATION)]
        public void ResetConfigurations()
        {
            PositionOffset = Vector3.Zero;
            ScaleBasedPositionOffset = Vector3.Zero;
            configurations.Reset();
        }

        public const string SET_POSITION_OFFSET = "set-pos-offset";
        public const string SET_SCALE_POSITION_OFFSET = "set-scale-pos-offset";
        [Syncable(SET_POSITION_OFFSET)]
        public void SetPositionOffset(Vector3 value) => PositionOffset = value;
        [Syncable(SET_SCALE_POSITION_OFFSET)]
        public void SetScalePositionOffset(Vector3 value) => ScaleBasedPositionOffset = value;

        /// <summary>
        /// The true argument makes MessagePack key members by name, so renaming a member changes
        /// its serialized key.
        /// </summary>
        [MessagePackObject(true)]
        public class RetargetingConfigurations
        {
            /// <summary>
            /// Backing field for DoMatchSource. Reset and CopyFrom write the field directly rather
            /// than going through the property.
            /// </summary>
            private bool doMatchSource = false;

            #region Exposed and Serialized Variables
            [ExposedProperty("Mirror")] public bool Mirror = false;

            #region Match Source
            [ExposedProperty("Match Source")]
            public bool DoMatchSource
            {
                get => doMatchSource;
                set => doMatchSource = value;
            }
            #endregion

            #region Arm Configuration
            [ExposedProperty("Retarget Left Arm")] public bool RetargetLeftArm = true;
            [ExposedProperty("Retarget Left Fingers")] public bool RetargetLeftFingers = true;
            [ExposedProperty("Retarget Right Arm")] public bool RetargetRightArm = true;
            [ExposedProperty("Retarget Right Fingers")] public bool RetargetRightFingers = true;
            #endregion

            #region Spine Configuration
            [ExposedProperty("Retarget Spine")] public bool RetargetSpine = true;
            [ExposedProperty("Retarget Head")] public bool RetargetHead = true;
            #endregion

            #region Leg Configuration
            [ExposedProperty("Retarget Left Leg")] public bool RetargetLeftLeg = true;
            [ExposedProperty("Retarget Right Leg")] public bool RetargetRightLeg = true;
            #endregion

            #region IK Configuration
            [ExposedProperty("Lock On Place X")] public bool LockOnPlaceX { get; set; } = false;
            [ExposedProperty("Lock On Place Y")] public bool LockOnPlaceY { get; set; } = false;
            [ExposedProperty("Lock On Place Z")] public bool LockOnPlaceZ { get; set; } = false;
            #endregion

            #region Offset Configuration
            [ExposedProperty("Use Manual Ratio")] public bool UseManualRetargetRatio = false;
            /// <summary>
            /// The exposed range for RetargetRatio is 0 to 1, and Reset sets it to 1.
            /// </summary>
            [ExposedPropertyFloat("Retarget Ratio", false, 0f, 1f)] public float RetargetRatio = 1f;
            #endregion

            #region Other
            [ExposedProperty("Roll Extraction")] public bool UseRollExtraction = true;
            [ExposedProperty("Use Aim For Thumb")] public bool UseAimForThumb = true;
            [ExposedProperty("Use Spine Advance")] public bool RetargetSpineAdvance = false;
            #endregion
            #endregion

            #region Exposed Adaption Configurations
            [ExposedProperty("Apply Shoulder Adjustments")] public bool ApplyShoulderAdjustments = false;
            /// <summary>
            /// Each adjustment slider is bounded by the outer class constants, which are all ±35.
            /// These bounds belong to the exposure attribute and are not enforced when the field is
            /// assigned in code.
            /// </summary>
            [ExposedPropertyFloat("Shoulder Level", true, MIN_SHOULDER_HEIGHT_ALLOWED, MAX_SHOULDER_HEIGHT_ALLOWED)] public float ShoulderLevel = 0;
            [ExposedPropertyFloat("Shoulder Extrusion", true, MIN_SHOULDER_SHIFT_ALLOWED, MAX_SHOULDER_SHIFT_ALLOWED)] public float ShoulderExtrusion = 0;

            [ExposedProperty("Apply Neck Adjustments")] public bool ApplyNeckAdjustments = false;
            [ExposedPropertyFloat("Neck Extrusion", true, MIN_NECK_SHIFT_ALLOWED, MAX_NECK_SHIFT_ALLOWED)] public float NeckExtrusion = 0;

            [ExposedProperty("Apply Arm Adjustments")] public bool ApplyArmAdjustments = false;
            [ExposedPropertyFloat("Arm Spread", true, MIN_ARM_SPREAD_ALLOWED, MAX_ARM_SPREAD_ALLOWED)] public float ArmSpread = 0;
            [ExposedPropertyFloat("Arm Pre-Roll", true, MIN_ARM_PRE_ROLL_ALLOWED, MAX_ARM_PRE_ROLL_ALLOWED)] public float ArmPreRoll = 0;
            #endregion

            /// <summary>
            /// Reset runs before anyone can subscribe, so construction raises no update
            /// notification.
            /// </summary>
            public RetargetingConfigurations()
            {
                Reset();
            }

            /// <summary>
            /// Copies every setting from copySource. The event subscribers are not copied.
            /// </summary>
            public RetargetingConfigurations(RetargetingConfigurations copySource)
            {
                CopyFrom(copySource);
            }

            /// <summary>
            /// Sets every setting to the same value as its field initializer and raises the update
            /// event only after all fields are set, so listeners see a consistent state.
            /// </summary>
            public void Reset()
            {
                Mirror = false;
                doMatchSource = false;
                ApplyShoulderAdjustments = false;
                ShoulderLevel = 0f;
                ShoulderExtrusion = 0f;
                ApplyArmAdjustments = false;
                ArmPreRoll = 0f;
                ArmSpread = 0f;
                ApplyNeckAdjustments = false;
                NeckExtrusion = 0f;

                UseManualRetargetRatio = false;
                RetargetRatio = 1f;

                UseRollExtraction = true;
                UseAimForThumb = true;
                RetargetHead = true;
                RetargetLeftArm = true;
                RetargetLeftFingers = true;
                RetargetLeftLeg = true;
                RetargetRightArm = true;
                RetargetRightFingers = true;
                RetargetRightLeg = true;
                RetargetSpine = true;
                RetargetSpineAdvance = false;
                LockOnPlaceX = false;
                LockOnPlaceY = false;
                LockOnPlaceZ = false;

                onRetargetingConfigurationUpdated?.Invoke(this, System.EventArgs.Empty);
            }

            /// <summary>
            /// DEFAULT is one shared instance holding reset values. Calling Reset or CopyFrom on it
            /// changes it for every reader.
            /// </summary>
            public static readonly RetargetingConfigurations DEFAULT = new RetargetingConfigurations();

            /// <summary>
            /// A null other throws NullReferenceException on the first read. The update event fires
            /// once at the end, and this instance's own subscribers are kept.
            /// </summary>
            public void CopyFrom(RetargetingConfigurations other)
            {
                Mirror = other.Mirror;
                doMatchSource = other.DoMatchSource;
                ApplyShoulderAdjustments = other.ApplyShoulderAdjustments;
                ShoulderLevel = other.ShoulderLevel;
                ShoulderExtrusion = other.ShoulderExtrusion;
                ApplyArmAdjustments = other.ApplyArmAdjustments;
                ArmSpread = other.ArmSpread;
                ArmPreRoll = other.ArmPreRoll;
                ApplyNeckAdjustments = other.ApplyNeckAdjustments;
                NeckExtrusion = other.NeckExtrusion;

                UseManualRetargetRatio = other.UseManualRetargetRatio;
                RetargetRatio = other.RetargetRatio;

                UseRollExtraction = other.UseRollExtraction;
                UseAimForThumb = other.UseAimForThumb;
                RetargetHead = other.RetargetHead;
                RetargetLeftArm = other.RetargetLeftArm;
                RetargetLeftFingers = other.RetargetLeftFingers;
                RetargetLeftLeg = other.RetargetLeftLeg;
                RetargetRightArm = other.RetargetRightArm;
                RetargetRightFingers = other.RetargetRightFingers;
                RetargetRightLeg = other.RetargetRightLeg;
                RetargetSpine = other.RetargetSpine;
                RetargetSpineAdvance = other.RetargetSpineAdvance;
                LockOnPlaceX = other.LockOnPlaceX;
                LockOnPlaceY = other.LockOnPlaceY;
                LockOnPlaceZ = other.LockOnPlaceZ;

                onRetargetingConfigurationUpdated?.Invoke(this, System.EventArgs.Empty);
            }

            public event System.EventHandler onRetargetingConfigurationUpdated;
        }
        [MessagePack.IgnoreMemberAttribute]
        public override string FriendlyName => "Humanoid Retargeting Configurations";

        #region Exposed Configurations
        /// <summary>
        /// The private setter limits changes to SetPositionOffset, SetScalePositionOffset and
        /// ResetConfigurations.
        /// </summary>
        [Key("positionOffset")] [ExposedProperty("Position Offset")] public Vector3 PositionOffset { get; private set; } = Vector3.Zero;
        [Key("scaleBasedPositionOffset")][ExposedProperty("Scale Based Position Offset")] public Vector3 ScaleBasedPositionOffset { get; private set; } = Vector3.Zero;

        /// <summary>
        /// Readonly, so subscribers to its update event are never orphaned. Changes go through
        /// SetConfigurationsFrom or ResetConfigurations, which mutate it in place.
        /// </summary>
        [Key("config")][ExposedProperty("Configuration")] public readonly RetargetingConfigurations configurations = new RetargetingConfigurations();
        #endregion

        #region Synchronization
        /// <summary>
        /// The component guid serves as the path segment, so the path is unique per component
        /// instance and not per type.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
        #endregion

        public const float MIN_SHOULDER_HEIGHT_ALLOWED = -35;
        public const float MAX_SHOULDER_HEIGHT_ALLOWED = 35;

        public const float MIN_SHOULDER_SHIFT_ALLOWED = -35;
        public const float MAX_SHOULDER_SHIFT_ALLOWED = 35;

        public const float MIN_NECK_SHIFT_ALLOWED = -35;
        public const float MAX_NECK_SHIFT_ALLOWED = 35;

        public const float MIN_ARM_SPREAD_ALLOWED = -35;
        public const float MAX_ARM_SPREAD_ALLOWED = 35;

        public const float MIN_ARM_PRE_ROLL_ALLOWED = -35;
        public const float MAX_ARM_PRE_ROLL_ALLOWED = 35;
    }
}
