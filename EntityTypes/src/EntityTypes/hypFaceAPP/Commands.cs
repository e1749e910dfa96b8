/*
 * Serializable message shapes: a common header of type, version and provider, and a subclass that
 * carries one remote instance's device name, connection, command endpoint, recording state,
 * license flags and network address.
 */
using System;

// ReSharper disable InconsistentNaming

namespace EntityTypes.hypFaceAPP
{
    [Serializable]
    public class StudioRemoteMessage
    {
        public string type { get; set; }
        public int version { get; set; }
        public string provider { get; set; }
    }

    [Serializable]
    public class StudioRemoteInstance : StudioRemoteMessage
    {
        public string faceId { get; set; }
        public string deviceName { get; set; }
        public string connectedTo { get; set; }
        public string requestedFrom { get; set; }
        public string commandKey { get; set; }
        public int commandPort { get; set; }
        public bool recording { get; set; }
        public float currentRecordingTime { get; set; }
        public int numberOfLiveSuits { get; set; }
        public bool commandApiOn { get; set; }
        public bool commandApiLicense { get; set; }
        public bool faceLicense { get; set; }
        public string ipAddress { get; set; }
        public int communicationPort { get; set; }
        public long lastTimeMessage { get; set; }
        public long lastPing { get; set; }
        /// <summary>
        /// Connected means connectedTo holds a non-empty string; null and "" both count as not
        /// connected.
        /// </summary>
        public bool IsConnected() { return !String.IsNullOrEmpty(connectedTo); }
    }
}
