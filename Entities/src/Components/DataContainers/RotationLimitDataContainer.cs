/*
 * Holds the per-axis rotation bounds, in degrees, and the last clamped angle for each axis, which
 * RotationLimitComponent reads and updates on every call. The switches and bounds live in private
 * fields with string keys, so those fields are serialized, while the public properties only expose
 * them to the editor. The last-angle values are not serialized. They start at zero from the public
 * constructor and carry state from one RotationLimit call to the next.
 */
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Components.Limits;
using Entities.Components.Reference;

namespace Entities.Components.DataContainers
{
    [MessagePackObject(false)]
    public class RotationLimitDataContainer
    {
        #region -- Properties --

        [Key("rotationLimitEnabled")] 
        private bool localIsRotationLimitEnabled = false;
        
        /// <summary>
        /// Only this field uses a leading underscore. The serialized key "xRotationLimit" is what
        /// counts for saved data.
        /// </summary>
        [Key("xRotationLimit")] 
        private bool _localIsXRotationLimitEnabled = false;
        
        [Key("yRotationLimit")] 
        private bool localIsYRotationLimit = false;
        
        [Key("zRotationLimit")] 
        private bool localIsZRotationLimit = false;

        /// <summary>
        /// Despite the "Is" in its name, this is a vector of minimum angles in degrees, not a flag.
        /// RotationLimit compares it with angles built from 2 * atan in degrees.
        /// </summary>
        [Key("minRotationLimit")] 
        private Vector3 localIsMinRotation = Vector3.Zero;

        [Key("maxRotationLimit")] 
        private Vector3 localIsMaxRotation = Vector3.Zero;

        /// <summary>
        /// Last angle in degrees written by RotationLimit for the axis. It is read on the next call
        /// to decide whether to hold the previous value, and it is lost on save and load.
        /// </summary>
        [IgnoreMember] public float lastRotationX { get; set; }

        [IgnoreMember] public float lastRotationY { get; set; }

        [IgnoreMember] public float lastRotationZ { get; set; }
        #endregion

        #region -- Properties --
        #region -- Public --

        [IgnoreMember, ExposedProperty("Enabled")]
        public bool isRotationLimitEnabled
        {
            get => localIsRotationLimitEnabled;
            set => localIsRotationLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("X Enabled")]
        public bool isXRotationLimitEnabled
        {
            get => _localIsXRotationLimitEnabled;
            set => _localIsXRotationLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("Y Enabled")]
        public bool isYRotationLimitEnabled
        {
            get => localIsYRotationLimit;
            set => localIsYRotationLimit = value;
        }
        
        [IgnoreMember, ExposedProperty("Z Enabled")]
        public bool isZRotationLimitEnabled
        {
            get => localIsZRotationLimit;
            set => localIsZRotationLimit = value;
        }
        
        [IgnoreMember, ExposedProperty("Min")]
        public Vector3 minRotation
        {
            get => localIsMinRotation;
            set => localIsMinRotation = value;
        }
        
        [IgnoreMember, ExposedProperty("Max")]
        public Vector3 maxRotation
        {
            get => localIsMaxRotation;
            set => localIsMaxRotation = value;
        }
        
        [Key("rotationLimitComponent")] 
        private readonly ComponentReference<RotationLimitComponent> localRotationLimitComponent = 
            new ComponentReference<RotationLimitComponent>();
        #endregion
        #endregion
        #region -- Methods --
        #region -- Protected --

        private RotationLimitDataContainer() {}

        /// <summary>
        /// Sets the last angles to zero, so the first RotationLimit call cannot take the hold
        /// branch, which needs an absolute last angle above 21.
        /// </summary>
        public RotationLimitDataContainer(RotationLimitComponent rotationLimitComponent)
        {
            localRotationLimitComponent.component = rotationLimitComponent;
            lastRotationX = lastRotationY = lastRotationZ = 0f;
        }
        #endregion
        #endregion
    }
}
