/*
 * Event batch sent as the $input variable of TrackEvents, typed BatchEventTrackingInput in the
 * document. Each entry carries a Serilog level, free-form tags and string custom fields.
 */
using System.Collections.Generic;
using Serilog.Events;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models.inputs
{
    public class RmpBatchEventInput
    {
        public List<RmpEventInput> Events;
        public ClientId Client_id;
    }
    
    public class RmpEventInput
    {
        public long Timestamp;
        public string Type;
        public LogEventLevel Level;
        public string Module;
        public string Message;
        public List<string> Tags;
        public Dictionary<string, string> Custom_fields;
        public string State_id;
        public string Session_id;
    }
}
