// Stands in for the outside command-line library's ICommandLine: a console command that runs on a
// typed line and reports what it prints through the progress given.
using System;
using System.Threading.Tasks;

namespace CommandLine
{
    public interface ICommandLine
    {
        Task Execute(string line, IProgress<CommandProgressInfo> progressInfo);
    }
}
