/*
 * Outcome of a trial subscription request: success flag and error message.
 */
namespace GarmeDor.models
{
    public class RmpTrialSubscription
    {
        public bool result { get; set; }
        public string error_message { get; set; }
    }
}
