/*
 * Base for exceptions such as StudioSceneException, forwarding a message and optional inner
 * exception to Exception.
 */
using System;

namespace StudioRuntimes.Exceptions;

/// <summary>
/// Base Studio exception.
/// </summary>
public class StudioException : Exception
{
    public StudioException(string message) : base(message) { }

    public StudioException(string message, Exception innerException) : base(message, innerException) { }
}
