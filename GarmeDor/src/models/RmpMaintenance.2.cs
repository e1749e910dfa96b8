
/*
 * Maintenance notice implementing IStatusEvent, shaped like the incident record but with a
 * notify_at time and no state or severity fields.
 */
namespace GarmeDor.models
{
    public class RmpMaintenance : IStatusEvent
    {
        public string id { set; get; }
        public string title { set; get; }
        public string message { set; get; }
        public int notify_at { set; get; }
        public int time_start {set;get;}
        public int time_end {set;get;}
        public int created_at {set;get;}
        public int last_modified { set; get; }
        public RmpOperation operation { set; get; }
    }
}
