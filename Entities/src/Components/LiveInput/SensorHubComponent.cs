using System;
using System.Collections.Generic;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;
using MessagePack;
using System.Numerics;
using Entities.Components.Reference;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// An abstract component that define a SensorHub
    /// </summary>
    public abstract class SensorHubComponent : BaseLiveInputComponent, IDeserializerHandler, IInputSyncable
    {
        [Key("WiFiApiVersion")]
        public uint WiFiApiVersion { get; private set; }
        [Key("HubStatus")]
        public uint HubStatus { get; private set; }
        /// <summary>
        /// HubStatus bit flags: bit 0 hand system, bit 1 broadcast IP, bit 2 IMU engine, bit 3 EMF
        /// engine.
        /// </summary>
        [IgnoreMember] public bool LEFT_RIGHT_HAND_SYSTEM => (HubStatus & 1u) != 0u;
        [IgnoreMember] public bool SPECIFIC_BROADCAST_IP_ADDR => (HubStatus & 2u) != 0u;
        [IgnoreMember] public bool IMU_ENGINE_STATUS => (HubStatus & 4u) != 0u;
        [IgnoreMember] public bool EMF_ENGINE_STATUS => (HubStatus & 8u) != 0u;

        /// <summary>
        /// Null means not yet built or invalidated; when built it is kept sorted by byteAddr for
        /// binary search.
        /// </summary>
        [IgnoreMember] MCUSensorComponent[] _cachedSensorComponents = null;

        [SerializationConstructor]
        public SensorHubComponent()
        {
        }

        public SensorHubComponent(int pluginID, string deviceID) : base(pluginID, deviceID)
        {
        }

        internal virtual void Initialize(string userDeviceID, uint wifiAPIVersion, uint hubStatus)
        {
            UserProductID = userDeviceID;
            WiFiApiVersion = wifiAPIVersion;
            HubStatus = hubStatus;
        }

        internal virtual void LateInitialize(uint hubStatus)
        {
            HubStatus = hubStatus;
        }

        private bool UpdateSensorComponentsCache()
        {
            // A missing entity counts as zero sensors, which clears the cache and reports failure.
            int componentsCount = entity?.GetComponentsInChildrenCount<MCUSensorComponent>() ?? 0;
            if (componentsCount == 0)
            {
                _cachedSensorComponents = null;
                return false;
            }
            _cachedSensorComponents = new MCUSensorComponent[componentsCount];
            entity.GetComponentsInChildren<MCUSensorComponent>(_cachedSensorComponents);
            // The comparison is clamped to -1, 0 or 1, which gives ascending byteAddr order;
            // FindIndexBinarySearch relies on this order.
            Array.Sort(_cachedSensorComponents, (a, b) => Mathf.Clamp(a.byteAddr - b.byteAddr, -1, 1));
            return true;
        }

        Vector3 CalculateMagnetometerMean()
        {
            int magCount = 0;
            Vector3 magSum = Vector3.Zero;
            // Reads the sensors through GetAllMCUComponents, which builds the cache when needed.
            foreach (var mcu in GetAllMCUComponents())
            {
                if (!mcu.isOffline)
                {
                    magSum += mcu.entityWorldMagnetometer;
                    magCount++;
                }
            }

            // With every sensor offline magCount is 0, and the mean is zero.
            return magCount > 0 ? magSum / magCount : Vector3.Zero;
        }

        [IgnoreMember] public Vector3 WorldMagnetometerMean { get => CalculateMagnetometerMean(); }

        /// <summary>
        /// Some casuistic happen when more than one MCUSensorComponent are in the Entity. 
        /// It retrieves the asset data in childs (none recursively) and returns the mac addr (60 12 49 13 for example) and a sorted MCUSensorComponent array correspondent to his child byte addr [from MSB]
        /// The idea here: The HubSpace Inputsystem updates the MCUSensorComponent after reading the LiveInputAssets.
        /// </summary>
        /// <param name="sensorComponents">the recovered MCUSensorComponent array</param>
        /// <returns>Whatever the Entity contains a SensorHub and a set of MCUSensors</returns>
        public bool TryGetSensorComponents(out MCUSensorComponent[] sensorComponents)
        {
            // Reads and builds the cache without taking threadLock, unlike the other accessors.
            if (_cachedSensorComponents != null)
            {
                sensorComponents = _cachedSensorComponents;
                return true;
            }
            bool found = UpdateSensorComponentsCache();
            sensorComponents = _cachedSensorComponents;
            // Returns false when no sensors were found, in which case sensorComponents is
            // null.
            return found;
        }
        
        /// <summary>
        /// Retrieves the MCUSensorComponent of this Entity that is associated with the specified sensor type.
        /// </summary>
        /// <param name="sensorType">The specific senso type addr</param>
        /// <returns>Null if no MCUSensorComponent with the specified sensor type exists within this Entity.</returns>
        public MCUSensorComponent GetMCUComponentForSensorType(byte sensorType)
        {
            // Guards the cache against concurrent rebuilds or invalidation from
            // RefreshSensorComponents.
            lock (threadLock)
            {
                // The cache is built lazily on first use; an empty hierarchy returns null and
                // leaves the cache null, so the next call scans again.
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                    return null;
                int index = SearchUtils.FindIndexBinarySearch(_cachedSensorComponents, sensorType);
                return index >= 0 ? _cachedSensorComponents[index] : null;
            }
            }

        /// <summary>
        /// Attempts to retrieve the MCUSensorComponent of this Entity that is associated with the specified sensor type.
        /// </summary>
        /// <param name="sensorType">The sensor type to search for.</param>
        /// <param name="component">The sensor found otherwise null</param>
        /// <returns>Whether or not a component was found.</returns>
        public bool TryGetMCUComponentForSensorType(byte sensorType, out MCUSensorComponent component)
        {
            component = GetMCUComponentForSensorType(sensorType);
            return component != null;
        }
        
        /// <summary>
        /// Refreshes the list of sensor components available on this SensorHub.
        /// </summary>
        /// <para>
        /// This requires some overhead and, therefore, is not automatically done when a SensorHub is updated with a new Entity instance.
        /// The system instead assumes that all entities with SensorHubs will have the exact same collection of childed MCUSensorComponents.
        /// </para>
        public void RefreshSensorComponents() { lock (threadLock) { _cachedSensorComponents = null; } }

        #region IO 

        /// <summary>
        /// Provide all the MCUs of the Entity
        /// </summary>
        /// <returns>all MCUs as Enumerator</returns>
        public IEnumerable<MCUSensorComponent> GetAllMCUComponents()
        {
            MCUSensorComponent[] value;
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                    return Array.Empty<MCUSensorComponent>();
                value = _cachedSensorComponents;
            }
            // Returns the cached array itself rather than a copy, so callers share the same
            // instances and order.
            return value;
        }

        /// <summary>
        /// Obtains the number of powered sensors on the current hub
        /// </summary>
        /// <returns>get Number of Sensors</returns>
        public int GetSensorCount()
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                    return 0;
                return _cachedSensorComponents.Length;
            }
        }

        /// <summary>
        /// Obtains the MCUSensorComponent mounted on the hub by its corresponding MCU addres id
        /// </summary>
        /// <param name="sensorType">the MCUSensorComponent</param>
        /// <returns>whether or not the MCUSensorComponent exists within the Entity.</returns>
        public bool HasSensorType(byte sensorType)
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                    return false;
                int index = SearchUtils.FindIndexBinarySearch(_cachedSensorComponents, sensorType);
                return index >= 0;
            }
        }

        /// <summary>
        /// Obtains all powered MCU sensor addres IDs for the current hub
        /// </summary>
        /// <returns>an id iterator</returns>
        public IEnumerable<byte> GetAvailableSensorTypes()
        {
            lock (threadLock)
            {
                // No sensors gives null here, unlike GetAllMCUComponents, which returns an empty
                // array.
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                    return null;
                // Addresses come out in ascending order because the cache is sorted.
                byte[] _sensorTypes = new byte[_cachedSensorComponents.Length];
                for (int j = 0, n = _sensorTypes.Length; j < n; j++)
                    _sensorTypes[j] = _cachedSensorComponents[j].byteAddr;
                return _sensorTypes;
            }
        }
        #endregion
        #region IDeserializerHandler Implementation

        public override void OnDeserialize()
        {
            base.OnDeserialize();
            // Deserialized sensors start offline until live data marks them otherwise.
            foreach (var mcu in GetAllMCUComponents())
            {
                mcu.isOffline = true;
            }
        }

        #endregion
        #region IObjectCopyHandler Implementation

        public override void Copy(EntityComponent otherComponent)
        {
            base.Copy(otherComponent);
            // The copied hierarchy may hold different sensors, so the cache is invalidated.
            RefreshSensorComponents();
        }

        #endregion
    }
}
