/*
 * Exception whose message is built from a resource id and type, with an optional inner exception.
 * The parameterless constructor leaves the message to the Exception default.
 */
using System;

namespace StudioRuntimes.Exceptions
{
    public class RmpResourceNotFoundException : Exception
    {
        public RmpResourceNotFoundException() { }

        public RmpResourceNotFoundException(string id, string type) : base(GetMessage(id, type)) { }

        public RmpResourceNotFoundException(string id, string type, Exception innerException) : base(GetMessage(id, type), innerException) { }

        private static string GetMessage(string id, string type)
        {
            return "RmpResource of type: " + type + " with id: " + id + " not found.";
        }
    }
}
