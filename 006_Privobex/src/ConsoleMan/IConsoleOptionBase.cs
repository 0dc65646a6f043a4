#nullable enable

namespace ConsoleMan;

/// <summary>
/// A named option of a command, written "--name=value", "--name value" or, for flags, "--name".
/// </summary>
public interface IConsoleOptionBase
{
    static abstract string Name { get; }
    static abstract string Description { get; }
    /// <summary>
    /// Undisclosed options work but are left out of the help text.
    /// </summary>
    static virtual bool Undisclosed => false;
    /// <summary>
    /// A required option without a value and without a default is a usage error.
    /// </summary>
    static virtual bool Required => false;
    static virtual string? DefaultValue => null;
}
