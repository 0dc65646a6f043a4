namespace ConsoleMan;

/// <summary>
/// An option that takes a value.
/// </summary>
public interface IConsoleOption : IConsoleOptionBase
{
}
