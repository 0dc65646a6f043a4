namespace ConsoleMan;

/// <summary>
/// An option without a value: it is either given or not.
/// </summary>
public interface IConsoleFlagOption : IConsoleOptionBase
{
}
