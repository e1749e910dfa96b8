/*
 * Exception raised by persistence code, for example on a texture md5 mismatch; its three
 * constructors pass straight through to Exception.
 */
using System;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public class PersistenceLayerException : Exception
    {
        public PersistenceLayerException()
        {
        }

        public PersistenceLayerException(string message)
            : base(message)
        {
        }

        public PersistenceLayerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
