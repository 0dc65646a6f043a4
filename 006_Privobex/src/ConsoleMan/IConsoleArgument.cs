namespace ConsoleMan;

/// <summary>
/// A positional argument of a command; arguments are filled in the order they were added.
/// </summary>
public interface IConsoleArgument
{
    static abstract string Name { get; }
    static abstract string Description { get; }
    static virtual bool Required => true;
}
