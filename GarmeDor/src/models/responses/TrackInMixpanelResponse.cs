/*
 * Typed Data for TrackInMixpanel: a single boolean result.
 */
namespace GarmeDor.models.responses
{
    public class TrackInMixpanelResponse
    {
        public bool TrackInMixpanel;
    }
}
