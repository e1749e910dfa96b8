/*
 * Input for TrackInMixpanelIL2CPP, which replaces an empty distinct_id with a MAC or a GUID.
 */
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.inputs
{
    public class RmpMixpanelInput
    {
        public string distinct_id = "";
        public string client_id;
        public string event_name;
        public string event_properties;
    }
}
