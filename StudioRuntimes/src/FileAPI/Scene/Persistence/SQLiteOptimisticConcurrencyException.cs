/*
 * Exception with no members of its own; its three constructors pass a message and an optional
 * inner exception straight to Exception, so it matters only for catching by type.
 */
using System;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public class SQLiteOptimisticConcurrencyException : Exception
    {
        public SQLiteOptimisticConcurrencyException()
        {
        }

        public SQLiteOptimisticConcurrencyException(string message) : base(message)
        {
        }

        public SQLiteOptimisticConcurrencyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
