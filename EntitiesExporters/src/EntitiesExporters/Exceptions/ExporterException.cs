/*
 * Custom Exception subtype whose four constructors each pass their arguments (message, inner
 * exception or serialization data) straight to the Exception base.
 */
using System;
using System.Runtime.Serialization;
using Serilog;

namespace EntitiesExporters.Exceptions
{
    public class ExporterException : Exception
    {
        public ExporterException() : base() { }

        protected ExporterException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ExporterException(string message) : base(message) { }

        public ExporterException(string message, Exception innerException) : base(message, innerException) { }
    }
}
