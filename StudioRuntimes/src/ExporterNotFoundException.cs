/*
 * Thrown by the export task when no exporter's type matches the options; constructors follow the
 * standard exception pattern.
 */
using System;

namespace StudioRuntimes
{
    [Serializable]
    public class ExporterNotFoundException : Exception
    {
        public ExporterNotFoundException() {}
        public ExporterNotFoundException(string message) : base(message) {}
        public ExporterNotFoundException(string message, Exception innerException) : base(message, innerException) {}
    }
}
