namespace ConsoleMan;

/// <summary>
/// Each method returns the builder so declarations can be chained inside Configure.
/// </summary>
public interface ICommandBuilder
{
    ICommandBuilder WithCommand<TCommand>() where TCommand : IConsoleCommandBase;
    ICommandBuilder WithOption<TOption>() where TOption : IConsoleOptionBase;
    ICommandBuilder WithArgument<TArgument>() where TArgument : IConsoleArgument;
}
