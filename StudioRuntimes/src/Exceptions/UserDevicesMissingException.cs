/*
 * Plain Exception subtype, not a StudioException, whose three constructors forward to the base.
 */
using System;

namespace StudioRuntimes.Exceptions;

public class UserDevicesMissingException : Exception
{
    public UserDevicesMissingException() { }
    public UserDevicesMissingException(string message) : base(message) { }
    public UserDevicesMissingException(string message, Exception innerException) : base(message, innerException) { }
}
