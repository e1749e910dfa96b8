using System.Runtime.CompilerServices;
using Serilog;

namespace Entities.Abstractions.Helper
{
    /// <summary>
    /// Hands out the application's Serilog logger, optionally tagged with the calling type.
    /// </summary>
    public static class Logger
    {
        public static ILogger GetLogger() => Log.Logger;

        public static ILogger GetLogger<T>() => Log.Logger.ForContext<T>();

        /// <summary>
        /// Tags the logger with the calling member, file and line.
        /// </summary>
        public static ILogger WithSourceInfo(this ILogger logger, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) =>
            logger.ForContext("MemberName", memberName).ForContext("FilePath", sourceFilePath).ForContext("LineNumber", sourceLineNumber);
    }
}
