namespace ConsoleMan;

/// <summary>
/// A command that only groups subcommands; the first argument picks one of them.
/// </summary>
public interface IConsoleCommandContainer : IConsoleCommandBase
{
}
