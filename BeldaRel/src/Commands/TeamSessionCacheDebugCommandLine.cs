/*
 * Debug command that reports how many entries the shared single-shot and thumbnail caches hold,
 * sent as one progress message, and then completes at once.
 */
using System;
using System.Threading.Tasks;
using CommandLine;
using BeldaRel.models;

namespace BeldaRel.Commands {
    [CommandLine("team-session-cache-debug", "Prints the size of the caches", "", "", CommandLineEnvironmentEnum.DesktopApp)]
    public class TeamSessionCacheDebugCommandLine : ICommandLine {
        public Task Execute(string line, IProgress<CommandProgressInfo> progressInfo) {
            // The line argument is ignored; with 3 and 12 entries the message reads "SSC:3 -
            // TC:12".
            progressInfo.Report(new CommandProgressInfo(1, $"SSC:{SingleShotCache.Instance.Count} - TC:{ThumbnailCache.Instance.Count}"));
            return Task.CompletedTask;
        }
    }
}
