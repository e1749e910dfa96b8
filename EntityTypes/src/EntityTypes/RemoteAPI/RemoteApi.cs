/*
 * Declares the data shapes of the remote API. These are connection and pairing payloads, a
 * discovery broadcast naming a device, version, application type and port, and message envelopes
 * that pair a PayloadType with raw bytes. The types only hold values; their sole behaviour is
 * constructors, a ToString and an enumerator. PayloadTypeEnumerator lets code iterate over every
 * PayloadType value with foreach.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EntityTypes.RemoteAPI
{
    [Serializable]
    public class ConnectionDetails
    {
        public string guid { get; set; }
        public EndpointDetails pairApi { get; set; }
        public string hostName { get; set; }
        public string commandApiKey { get; set; }
        public string UserId { get; set; }
    }

    [Serializable]
    public class PairAckPayload
    {
        public string pairId { get; set; }
    }

    [Serializable]
    public class PairCompletePayload
    {
        public string pairId { get; set; }
    }

    [Serializable]
    public class UnpairPayload
    {
        public string pairId { get; set; }
    }

    [Serializable]
    public class BroadcastPayload
    {
        public string deviceName { get; set; }
        public string versionString { get; set; }
        public string ApplicationType { get; set; }
        public EndpointDetails endpointDetails { get; set; }

        /// <summary>
        /// Leaves every property at its default of null.
        /// </summary>
        public BroadcastPayload()
        {
        }

        public BroadcastPayload(string deviceName, string versionString, string applicationType,
            EndpointDetails endpointDetails)
        {
            this.deviceName = deviceName;
            this.versionString = versionString;
            this.ApplicationType = applicationType;
            this.endpointDetails = endpointDetails;
        }
    }

    [Serializable]
    public class EndpointDetails
    {
        public int port { get; set; }

        public EndpointDetails()
        {
        }

        public EndpointDetails(int port)
        {
            this.port = port;
        }
    }

    /// <summary>
    /// Wraps the message type name; ToString turns a null name into an empty string.
    /// </summary>
    public struct MessageType
    {
        public string type;

        public override string ToString()
        {
            return type ?? "";
        }
    }

    public class PayloadTypeEnumerator : IEnumerable<PayloadType>
    {
        public IEnumerator<PayloadType> GetEnumerator()
        {
            // Yields PayloadType values in the order Enum.GetValues returns them, sorted by
            // underlying value, and fetches a fresh array on each enumeration.
            foreach (var device in (PayloadType[])Enum.GetValues(typeof(PayloadType))) yield return device;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A raw message: the payload bytes, their PayloadType, and an IP endpoint.
    /// </summary>
    public class RemoteAPIBaseMessage
    {
        public PayloadType type { get; set; }
        public byte[] data { get; set; }
        public System.Net.IPEndPoint endPoint { get; set; }
    }

    public class RemoteApiMessage
    {
        public Intent intent { get; set; }
        public PayloadType payloadType { get; set; }
        public MessageType messageType { get; set; }
        public byte[] payload { get; set; }
        public long timestamp { get; set; }

        public RemoteApiMessage()
        {
            // Stamps the creation time in whole Unix seconds (UTC), so messages created within the
            // same second share a timestamp.
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
