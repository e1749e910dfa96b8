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
    }
}
