/*
 * StudioException subtype that adds only its type, forwarding the message and optional inner
 * exception.
 */
using System;

namespace StudioRuntimes.Exceptions
{
    public class StudioSceneException : StudioException
    {
        public StudioSceneException(string message) : base(message) { }

        public StudioSceneException(string message, Exception innerException) : base(message, innerException) { }
    }
}
