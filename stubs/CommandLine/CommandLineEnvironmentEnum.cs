// Stands in for the outside command-line library's CommandLineEnvironmentEnum: the kind of program
// a command is offered in.
namespace CommandLine
{
    public enum CommandLineEnvironmentEnum
    {
        DesktopApp,
    }
}
