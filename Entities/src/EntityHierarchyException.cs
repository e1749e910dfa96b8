using System;

namespace Entities
{
    /// <summary>
    /// Exception class for Entity hierarchy.
    /// </summary>
    public class EntityHierarchyException : Exception
    {
        /// <summary>
        /// Create a new <see cref="EntityHierarchyException"/>.
        /// </summary>
        /// <param name="message">The exception's message.</param>
        public EntityHierarchyException(string message) : base(message) { }
    }
}
