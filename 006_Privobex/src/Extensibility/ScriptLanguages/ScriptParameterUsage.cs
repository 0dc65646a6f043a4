using System;

namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// How a script takes its parameters; a language may support several ways.
/// </summary>
[Flags]
public enum ScriptParameterUsage
{
    Default = 0,
    Input = 1,
    InputParameters = Input,
    Output = 2,
    OutputParameters = Output,
    Named = Input | Output,
    Environment = 4,
    EnvironmentVariable = Environment,
    EnvironmentVariables = Environment,
    Argument = 8,
    Arguments = Argument,
    ArgumentStrings = Argument,
    CliArguments = Argument,
    CommandLine = Argument,
    ParameterTemplate = 16
}
