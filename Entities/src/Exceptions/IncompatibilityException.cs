/*
 * Exception type for incompatibility failures, built from a message and optionally the inner
 * exception that caused it.
 */
using System;

namespace Entities.Exceptions 
{
    public class IncompatibilityException : Exception 
    {
        public IncompatibilityException(string message) : base(message) { }

        public IncompatibilityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
