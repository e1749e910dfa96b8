/*
 * Times a labelled span of code and writes the elapsed milliseconds to the debug log on Stop. The
 * constructor starts timing by default, and Restart swaps the label and times again from zero.
 */
using System.Diagnostics;

using Serilog;

namespace Entities.Helper.Debugging
{
    public class EntityStopwatch
    {
        private string message;
        private Stopwatch systemStopwatch;
        private readonly ILogger _logger;

        /// <summary>
        /// Zero until the first Start creates the underlying stopwatch.
        /// </summary>
        public long elapsedMS => systemStopwatch?.ElapsedMilliseconds ?? 0;

        public EntityStopwatch(string message, bool start = true)
        {
            this.message = message;
            _logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext<EntityStopwatch>();
            if (start) Start();
        }

        public void Start()
        {
            if (systemStopwatch == null) systemStopwatch = new Stopwatch();
            systemStopwatch.Restart();
        }

        public void Restart(string message)
        {
            this.message = message;
            Start();
        }

        public void Stop()
        {
            // Calling Stop before any Start logs nothing.
            if (systemStopwatch != null)
            {
                systemStopwatch.Stop();
                _logger.Debug("{Message} | took: {ElapsedMilliseconds}ms", message, systemStopwatch.ElapsedMilliseconds);
            }
        }
    }
}
