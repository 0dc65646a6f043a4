namespace ConsoleMan;

/// <summary>
/// What every command and command container declares.
/// </summary>
public interface IConsoleCommandBase
{
    static abstract string Name { get; }
    static abstract string Description { get; }
    static abstract void Configure(ICommandBuilder builder);
}
