using System;

namespace Entities.Persistence
{
    /// <summary>
    /// Makes the ids given to scene elements, entities, components, clips and assets.
    /// </summary>
    public static class GuidFactory
    {
        public static Guid GenerateUniqueGuid() => Guid.NewGuid();

        public static string GenerateUniqueGuidAsString() => GenerateUniqueGuid().ToString();
    }
}
