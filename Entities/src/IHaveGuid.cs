using System;

namespace Entities
{
    /// <summary>
    /// Anything identified by a guid.
    /// </summary>
    public interface IHaveGuid
    {
        Guid guid { get; }
    }
}
