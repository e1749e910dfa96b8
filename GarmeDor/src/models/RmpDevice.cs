/*
 * Serializable record of one device: id, display name and invocation time.
 */
using System;
namespace GarmeDor.models
{
    [Serializable]
    public class RmpDevice
    {
        public string device_id {set;get;}
        public string device_name {set;get;}

        public DateTime time_invoked { set; get; }
    }
}
