/*
 * Started trial subscriptions, each an untyped object selected with plan_id.
 */
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpTrialSubscription
    {
        public List<object> subscriptions;
    }
}
