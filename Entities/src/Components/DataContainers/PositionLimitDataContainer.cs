/*
 * Holds the per-axis position bounds that PositionLimitComponent reads when it clamps a vector.
 * The state lives in private fields tagged with string keys, so these fields are what gets
 * serialized. The public properties are marked IgnoreMember and only pass values to and from those
 * fields for the editor. A master switch and one switch per axis decide which bounds apply. The
 * container also serializes a reference back to the component that created it.
 */
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Components.Limits;
using Entities.Components.Reference;

namespace Entities.Components.DataContainers
{
    [MessagePackObject(false)]
    public class PositionLimitDataContainer
    {
        #region -- Properties --

        /// <summary>
        /// Master switch. While it is false, PositionLimitComponent returns its input unchanged,
        /// whatever the per-axis flags say.
        /// </summary>
        [Key("positionLimitEnabled")] 
        private bool localIsPositionLimitEnabled = false;
        
        [Key("xPositionLimit")] 
        private bool localIsXPositionLimitEnabled = false;
        
        [Key("yPositionLimit")] 
        private bool localIsYPositionLimitEnabled = false;
        
        [Key("zPositionLimit")] 
        private bool localIsZPositionLimitEnabled = false;
        
        /// <summary>
        /// Both bounds start at zero. An axis enabled without editing its bounds is therefore
        /// clamped to 0.
        /// </summary>
        [Key("minPositionLimit")] 
        private Vector3 localMinPosition = Vector3.Zero;
        
        [Key("maxPositionLimit")] 
        private Vector3 localMaxPosition = Vector3.Zero;
        #endregion

        #region -- Properties --
        #region -- Public --

        /// <summary>
        /// Editor-facing wrapper. It is excluded from serialization so that the private field alone
        /// carries the value.
        /// </summary>
        [IgnoreMember, ExposedProperty("Enabled")]
        public bool isPositionLimitEnabled
        {
            get => localIsPositionLimitEnabled;
            set => localIsPositionLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("X Enabled")]
        public bool isXPositionLimitEnabled
        {
            get => localIsXPositionLimitEnabled;
            set => localIsXPositionLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("Y Enabled")]
        public bool isYPositionLimitEnabled
        {
            get => localIsYPositionLimitEnabled;
            set => localIsYPositionLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("Z Enabled")]
        public bool isZPositionLimitEnabled
        {
            get => localIsZPositionLimitEnabled;
            set => localIsZPositionLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("Min")]
        public Vector3 minPosition
        {
            get => localMinPosition;
            set => localMinPosition = value;
        }
        
        [IgnoreMember, ExposedProperty("Max")]
        public Vector3 maxPosition
        {
            get => localMaxPosition;
            set => localMaxPosition = value;
        }
        
        /// <summary>
        /// Serialized together with the limit values. Only the public constructor fills it.
        /// </summary>
        [Key("positionLimitComponent")] 
        private readonly ComponentReference<PositionLimitComponent> localPositionLimitComponent = 
            new ComponentReference<PositionLimitComponent>();
        #endregion
        #endregion
        #region -- Methods --
        #region -- Protected --

        /// <summary>
        /// Parameterless path for deserialization. It leaves the back reference to be restored from
        /// serialized data.
        /// </summary>
        private PositionLimitDataContainer() {}

        public PositionLimitDataContainer(PositionLimitComponent positionLimitComponent)
        {
            localPositionLimitComponent.component = positionLimitComponent;
        }
        #endregion
        #endregion
    }
}
