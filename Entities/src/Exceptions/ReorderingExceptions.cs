/*
 * RecordingException's constructor is protected, so only subclasses such as EmptyClipException can
 * be created. Both pass a message and an optional inner exception to Exception.
 */
using System;
namespace Entities.Exceptions
{
	public class RecordingException : Exception
	{
		protected RecordingException(string message, Exception innerException = null) : base(message, innerException){}
	}

	public class EmptyClipException : RecordingException
	{
		public EmptyClipException(string message, Exception innerException = null) : base(message, innerException){}
	}
}
