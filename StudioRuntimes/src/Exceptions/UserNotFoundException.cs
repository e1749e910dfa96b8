using System;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Exceptions
{
    /// <summary>
    /// Exception thrown for a failure to retrieve user for certain user.
    /// </summary>
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException() : base() { }

        /// <summary>
        /// A null userId is allowed; the message then shows an empty id.
        /// </summary>
        public UserNotFoundException(UserId userId) : base(GetMessage(userId)) { }

        public UserNotFoundException(UserId userId, Exception innerException) : base(GetMessage(userId), innerException) { }

        private static string GetMessage(UserId userId) =>
            $"User with id: {userId?.Value} not found.";
    }
}
