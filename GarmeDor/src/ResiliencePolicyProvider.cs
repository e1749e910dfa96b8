/*
 * Holds one ResiliencePolicy for the whole process. It hands that policy out only while the
 * AppSync-level policy flag is on, and returns null otherwise.
 */
using Entities.Helper;

namespace GarmeDor
{
    public class ResiliencePolicyProvider
    {
        private static ResiliencePolicy policy = new ResiliencePolicy();
        
        public static ResiliencePolicy GetSharedAppSyncPolicy()
        {
            if (FeatureFlags.EntitiesResilience.UseAppsyncLevelPolicies)
            {
                return policy;
            }
            return null;
        }
    }
}
