using System;
using System.Collections.Generic;
using System.Globalization;

#nullable enable

namespace ConsoleMan;

/// <summary>
/// The option and argument values a command was invoked with.
/// </summary>
public sealed class CommandContext
{
    private readonly Dictionary<Type, string?> options;
    private readonly Dictionary<Type, string> arguments;

    internal CommandContext(Dictionary<Type, string?> options, Dictionary<Type, string> arguments)
    {
        this.options = options;
        this.arguments = arguments;
    }

    /// <summary>
    /// Returns the given value or the option's default.
    /// </summary>
    /// <exception cref="InvalidOperationException">Neither is set.</exception>
    public string GetOption<TOption>() where TOption : IConsoleOption
    {
        return this.GetOptionOrDefault<TOption>() ?? throw new InvalidOperationException($"Option {TOption.Name} has no value.");
    }
    public string? GetOptionOrDefault<TOption>() where TOption : IConsoleOption
    {
        return this.options.GetValueOrDefault(typeof(TOption)) ?? TOption.DefaultValue;
    }
    /// <summary>
    /// False when the option has no value (nor default) or its value does not parse.
    /// </summary>
    public bool TryGetOption<TOption, TValue>(out TValue value) where TOption : IConsoleOption where TValue : IParsable<TValue>
    {
        var s = this.GetOptionOrDefault<TOption>();
        if (s is not null && TValue.TryParse(s, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = default!;
        return false;
    }
    public TEnum GetEnumValue<TOption, TEnum>() where TOption : IConsoleEnumOption<TEnum> where TEnum : struct, Enum
    {
        return Enum.Parse<TEnum>(this.GetOption<TOption>(), true);
    }
    public bool HasFlag<TFlag>() where TFlag : IConsoleFlagOption => this.options.ContainsKey(typeof(TFlag));

    public string GetArgument<TArgument>() where TArgument : IConsoleArgument
    {
        return this.arguments.GetValueOrDefault(typeof(TArgument)) ?? throw new InvalidOperationException($"Argument {TArgument.Name} has no value.");
    }
}
