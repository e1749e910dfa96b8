/*
 * Typed Data for StartS2TrialSubscriptions, named after the mutation's root field.
 */
namespace GarmeDor.models.responses
{
    public class StartS2TrialSubscriptionsResponse
    {
        public RmpTrialSubscription StartS2TrialSubscriptions;
    }
}
