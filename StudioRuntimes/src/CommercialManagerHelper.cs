using GarmeDor.models.auth;

namespace StudioRuntimes
{
    public static class CommercialManagerHelper
    {
        /// <summary>
        /// The staging backend is the public test environment, where every feature is granted
        /// (PublicTestEnvironmentEntitlements).
        /// </summary>
        public static bool IsPublicTestEnvironment(AuthEnvironment environment) => environment == AuthEnvironment.Staging;
    }
}
