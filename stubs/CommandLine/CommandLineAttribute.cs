// Stands in for the outside command-line library's CommandLineAttribute: names a console command,
// says what it does, and in which kind of program it is offered.
using System;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class CommandLineAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }
        public string Arguments { get; }
        public string Example { get; }
        public CommandLineEnvironmentEnum Environment { get; }

        public CommandLineAttribute(string name, string description, string arguments, string example, CommandLineEnvironmentEnum environment)
        {
            Name = name;
            Description = description;
            Arguments = arguments;
            Example = example;
            Environment = environment;
        }
    }
}
