using System;

namespace StudioRuntimes
{
    /// <summary>
    /// Receives errors the runtime cannot recover from, for the host to report.
    /// </summary>
    public interface IErrorReporter
    {
        void ReportError(Exception exception);
    }
}
