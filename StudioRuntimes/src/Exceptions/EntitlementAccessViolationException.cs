/*
 * StudioException subtype that carries only a message, or a message and an inner exception.
 */
using System;

namespace StudioRuntimes.Exceptions
{
    public class EntitlementAccessViolationException : StudioException
    {
        public EntitlementAccessViolationException(string message) : base(message) { }

        public EntitlementAccessViolationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
