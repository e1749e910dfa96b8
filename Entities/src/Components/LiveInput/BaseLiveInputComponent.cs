/*
 * Abstract base for live input device components that are serialized with MessagePack; subclasses
 * supply the animatable key and build a live action from a frame buffer. The device identity lives
 * in UserProductID, is read through DeviceID and is changed only by the constructor, SetDeviceID
 * or Copy. Older Time-typed stamps come in through setter-only legacy keys and are converted into
 * the TimeLong fields that newer data carries.
 */
using Entities.Animation.Actions.LiveActions;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using Entities.JalvorixCaptureTools.InputFrameBuffers;

namespace Entities.Components.LiveInput
{
    [MessagePackObject]
    public abstract class BaseLiveInputComponent : EntityComponent, IInputSyncable, IDeserializerHandler, IInputDevice
    {
        [IgnoreMember]
        [ExposedProperty("Animatable Key", false, false)]
        public abstract string animatableKey { get; }
        public abstract BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer);

        /// <summary>
        /// Serialized under the key PluginID rather than the property name, so renaming the key
        /// would stop existing data from mapping onto this property.
        /// </summary>
        [Key("PluginID")]
        public int ProductID { get; protected set; }
        [Key("UserProductID")]
        [ExposedProperty("User Product ID", false, false)]
        protected string UserProductID { get; set; }

        [IgnoreMember]
        public string DeviceID
        {
            get
            {
                return UserProductID;
            }
        }

        /// <summary>
        /// Setter-only, so it can only feed an old Time value into timeStamp through SetTimeStamp.
        /// </summary>
        [Key("TimeStamp")]
        public Time TimeStampLegacy
        {
            set => SetTimeStamp(value);
        }

        /// <summary>
        /// The Time overload keeps the current timeStamp and sets only its seconds from the old
        /// value, while the TimeLong overload replaces the whole value.
        /// </summary>
        public void SetTimeStamp(Time time) => timeStamp.SetSeconds(time.GetSeconds());
        public void SetTimeStamp(TimeLong time) => timeStamp = time;

        [Key("SoftwareTimeStamp")]
        public Time softwareTimeStampLegacy
        {
            set => SetSoftwareTimeStamp(value);
        }

        public void SetSoftwareTimeStamp(Time time) => softwareTimeStamp.SetSeconds(time.GetSeconds());
        public void SetSoftwareTimeStamp(TimeLong time) => softwareTimeStamp = time;

        [Key("TimeStampLong")]
        [ExposedProperty("Time Stamp", false, false)]
        [AnimationTarget("TimeStamp", true, false, false)]
        public TimeLong timeStamp = TimeLong.zero;

        [Key("SoftwareTimeStampLong")]
        [ExposedProperty("Software TimeStamp", false, false)]
        public TimeLong softwareTimeStamp = TimeLong.zero;

        /// <summary>
        /// Taken by Copy; because it is protected, subclasses can lock on the same object around
        /// their own state.
        /// </summary>
        [IgnoreMember]
        protected readonly object threadLock = new object();

        [SerializationConstructor]
        public BaseLiveInputComponent()
        {

        }

        public BaseLiveInputComponent(int pluginID, string deviceID)
        {
            ProductID = pluginID;
            UserProductID = deviceID;
        }

        public void SetDeviceID(string deviceID)
        {
            UserProductID = deviceID;
        }

        /// <summary>
        /// Copies only the device ID, and only when the source is also a live input component; the
        /// product ID and both stamps stay unchanged.
        /// </summary>
        public virtual void Copy(EntityComponent otherComponent)
        {
            lock (threadLock)
            {
                if (otherComponent is BaseLiveInputComponent live)
                {
                    UserProductID = live.UserProductID;
                }
            }
        }

        public virtual void OnDeserialize()
        {
        }
    }
}
