/*
 * Holds the per-axis scale bounds and their switches for a ScaleLimitComponent, in the same layout
 * as the position and rotation containers. The values live in private fields with string keys,
 * which are what gets serialized. The public properties are marked IgnoreMember and only expose
 * those fields to the editor. The public constructor records the owning component in a reference
 * that is serialized alongside the limits.
 */
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Components.Limits;
using Entities.Components.Reference;

namespace Entities.Components.DataContainers
{
    [MessagePackObject(false)]
    public class ScaleLimitDataContainer
    {
        #region -- Properties --

        /// <summary>
        /// Master switch, kept separate from the three per-axis switches below.
        /// </summary>
        [Key("scaleLimitEnabled")] 
        private bool localIsScaleLimitEnabled = false;

        [Key("xScaleLimit")] 
        private bool localIsXScaleLimit = false;

        [Key("yScaleLimit")] 
        private bool localIsYScaleLimit = false;

        [Key("zScaleLimit")] 
        private bool localIsZScaleLimit = false;

        /// <summary>
        /// Both bounds start at one, the neutral scale. An axis enabled without edits is therefore
        /// held at a scale of one rather than zero.
        /// </summary>
        [Key("minScaleLimit")] 
        private Vector3 localMinScale = Vector3.One;

        [Key("maxScaleLimit")] 
        private Vector3 localMaxScale = Vector3.One;
        #endregion

        #region -- Properties --
        #region -- Public --

        [IgnoreMember, ExposedProperty("Enabled")]
        public bool isScaleLimitEnabled
        {
            get => localIsScaleLimitEnabled;
            set => localIsScaleLimitEnabled = value;
        }
        
        [IgnoreMember, ExposedProperty("X Enabled")]
        public bool isXScaleLimitEnabled
        {
            get => localIsXScaleLimit;
            set => localIsXScaleLimit = value;
        }
        
        [IgnoreMember, ExposedProperty("Y Enabled")]
        public bool isYScaleLimitEnabled
        {
            get => localIsYScaleLimit;
            set => localIsYScaleLimit = value;
        }
        
        [IgnoreMember, ExposedProperty("Z Enabled")]
        public bool isZScaleLimitEnabled
        {
            get => localIsZScaleLimit;
            set => localIsZScaleLimit = value;
        }
        
        [IgnoreMember, ExposedProperty("Min")]
        public Vector3 minScale
        {
            get => localMinScale;
            set => localMinScale = value;
        }
        
        [IgnoreMember, ExposedProperty("Max")]
        public Vector3 maxScale
        {
            get => localMaxScale;
            set => localMaxScale = value;
        }
        
        /// <summary>
        /// Back reference to the owning component. It is filled only by the public constructor.
        /// </summary>
        [Key("scaleLimitComponent")] 
        private readonly ComponentReference<ScaleLimitComponent> localScaleLimitComponent = 
            new ComponentReference<ScaleLimitComponent>();
        #endregion
        #endregion
        #region -- Methods --
        #region -- Protected --

        /// <summary>
        /// Parameterless path for deserialization. It leaves the back reference to be restored from
        /// serialized data.
        /// </summary>
        private ScaleLimitDataContainer() {}
        public ScaleLimitDataContainer(ScaleLimitComponent scaleLimitComponent)
        {
            localScaleLimitComponent.component = scaleLimitComponent;
        }
        #endregion
        #endregion
    }
}
