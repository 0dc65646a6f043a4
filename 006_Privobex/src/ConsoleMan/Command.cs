using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace ConsoleMan;

/// <summary>
/// A node of the command tree: a container of subcommands or a command with options and positional
/// arguments. <see cref="ExecuteAsync"/> parses a command line against the tree and runs the
/// command it names; "--help" (or "-h", "-?") prints the help of the node reached so far.
/// </summary>
public sealed class Command : ICommandBuilder
{
    private static readonly string[] HelpTokens = ["--help", "-h", "-?"];

    private readonly List<Command> subcommands = [];
    private readonly List<OptionInfo> options = [];
    private readonly List<ArgumentInfo> arguments = [];
    private readonly Func<CommandContext, CancellationToken, Task<int>>? execute;

    private Command(string name, string description, Func<CommandContext, CancellationToken, Task<int>>? execute)
    {
        this.Name = name;
        this.Description = description;
        this.execute = execute;
    }

    public string Name { get; }
    public string Description { get; }

    public static Command Create<TCommand>() where TCommand : IConsoleCommandBase
    {
        Func<CommandContext, CancellationToken, Task<int>>? execute = null;
        if (typeof(TCommand).IsAssignableTo(typeof(IConsoleCommand)))
        {
            // Reflection bridges the constraints: TCommand is known here only as
            // IConsoleCommandBase, while reading its ExecuteAsync needs the IConsoleCommand
            // constraint of GetExecute. Containers keep a null delegate.
            execute = (Func<CommandContext, CancellationToken, Task<int>>)typeof(Command)
                .GetMethod(nameof(GetExecute), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(typeof(TCommand))
                .Invoke(null, null)!;
        }

        var command = new Command(TCommand.Name, TCommand.Description, execute);
        TCommand.Configure(command);
        return command;
    }

    /// <summary>
    /// Returns the command's exit code, 0 after printing help, or -1 for a usage error.
    /// </summary>
    public async Task<int> ExecuteAsync(IEnumerable<string> args)
    {
        var tokens = args.ToList();
        var path = new List<string> { this.Name };
        var node = this;
        int index = 0;

        // Descends through containers until it reaches one that runs. Running out of tokens at a
        // container prints its help as a usage error.
        while (node.execute is null)
        {
            if (index >= tokens.Count)
            {
                node.WriteHelp(path);
                return -1;
            }

            var token = tokens[index++];
            // Help is checked before the subcommand lookup, so a subcommand named like a help
            // token is never reached.
            if (HelpTokens.Contains(token))
            {
                node.WriteHelp(path);
                return 0;
            }

            var next = node.subcommands.FirstOrDefault(c => string.Equals(c.Name, token, StringComparison.OrdinalIgnoreCase));
            if (next is null)
                return UsageError($"Unknown command \"{token}\".", path);

            node = next;
            path.Add(node.Name);
        }

        var optionValues = new Dictionary<Type, string?>();
        var argumentValues = new Dictionary<Type, string>();
        int argumentIndex = 0;

        for (; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (HelpTokens.Contains(token))
            {
                node.WriteHelp(path);
                return 0;
            }

            // A lone "-" counts as a positional argument. The name ends at the first '=' and keeps
            // its dashes, so "--out=a=b" gives name "--out" and value "a=b".
            if (token.Length > 1 && token[0] == '-')
            {
                var separator = token.IndexOf('=');
                var name = separator < 0 ? token : token[..separator];
                var option = node.options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
                if (option is null)
                    return UsageError($"Unknown option {name}.", path);

                if (option.IsFlag)
                {
                    if (separator >= 0)
                        return UsageError($"Option {option.Name} does not take a value.", path);
                    // A flag is stored with a null value, so its presence is the key. A repeated
                    // option keeps its last value.
                    optionValues[option.Type] = null;
                }
                else if (separator >= 0)
                {
                    optionValues[option.Type] = token[(separator + 1)..];
                }
                else if (index + 1 < tokens.Count)
                {
                    // The next token is taken as the value even if it starts with '-' or is a help
                    // token.
                    optionValues[option.Type] = tokens[++index];
                }
                else
                {
                    return UsageError($"Option {option.Name} requires a value.", path);
                }
            }
            else
            {
                if (argumentIndex >= node.arguments.Count)
                    return UsageError($"Unexpected argument \"{token}\".", path);
                argumentValues[node.arguments[argumentIndex++].Type] = token;
            }
        }

        // A default counts as given, so Required matters only without one. Defaults are also
        // checked against the enum names, case-insensitively.
        foreach (var option in node.options.Where(o => !o.IsFlag))
        {
            var value = optionValues.GetValueOrDefault(option.Type) ?? option.DefaultValue;
            if (value is null)
            {
                if (option.Required)
                    return UsageError($"Option {option.Name} is required.", path);
            }
            else if (option.EnumType is not null && !Enum.GetNames(option.EnumType).Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                return UsageError($"Option {option.Name} must be one of: {string.Join(", ", Enum.GetNames(option.EnumType).Select(n => n.ToLowerInvariant()))}.", path);
            }
        }

        // Reports only the first missing argument.
        foreach (var argument in node.arguments.Where(a => a.Required && !argumentValues.ContainsKey(a.Type)))
            return UsageError($"Argument <{argument.Name}> is required.", path);

        using var cts = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, e) =>
        {
            // The first Ctrl+C asks the command to stop; a second one ends the process.
            if (!cts.IsCancellationRequested)
            {
                e.Cancel = true;
                cts.Cancel();
            }
        };
        Console.CancelKeyPress += cancel;
        try
        {
            return await node.execute(new CommandContext(optionValues, argumentValues), cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Removed in finally, before cts is disposed, so a later Ctrl+C never reaches a
            // disposed source and handlers do not stack across runs.
            Console.CancelKeyPress -= cancel;
        }
    }

    ICommandBuilder ICommandBuilder.WithCommand<TCommand>()
    {
        this.subcommands.Add(Create<TCommand>());
        return this;
    }
    ICommandBuilder ICommandBuilder.WithOption<TOption>()
    {
        // The enum type is the generic argument of IConsoleEnumOption<T>, when TOption implements
        // it.
        var enumType = typeof(TOption).GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsoleEnumOption<>))
            ?.GetGenericArguments()[0];

        this.options.Add(new OptionInfo(
            typeof(TOption),
            TOption.Name,
            TOption.Description,
            typeof(TOption).IsAssignableTo(typeof(IConsoleFlagOption)),
            TOption.Required,
            TOption.Undisclosed,
            TOption.DefaultValue,
            enumType
        ));
        return this;
    }
    ICommandBuilder ICommandBuilder.WithArgument<TArgument>()
    {
        this.arguments.Add(new ArgumentInfo(typeof(TArgument), TArgument.Name, TArgument.Description, TArgument.Required));
        return this;
    }

    private static Func<CommandContext, CancellationToken, Task<int>> GetExecute<TCommand>() where TCommand : IConsoleCommand => TCommand.ExecuteAsync;

    /// <summary>
    /// Always -1, the same code returned for a missing command.
    /// </summary>
    private static int UsageError(string message, List<string> path)
    {
        CM.WriteError(message);
        Console.Error.WriteLine($"Run \"{string.Join(' ', path)} --help\" for usage.");
        return -1;
    }

    private void WriteHelp(List<string> path)
    {
        var usage = string.Join(' ', path);
        if (!string.IsNullOrEmpty(this.Description))
        {
            CM.WriteLine(this.Description);
            CM.WriteLine();
        }

        if (this.execute is null)
        {
            CM.WriteLine("Usage: ", new TextSpan(usage + " <command> [options]", ConsoleColor.White));
            CM.WriteLine();
            CM.WriteLine("Commands:");
            WriteTable(this.subcommands.Select(c => (c.Name, c.Description)));
            return;
        }

        // Undisclosed options are left out of help but are still parsed.
        var visibleOptions = this.options.Where(o => !o.Undisclosed).ToList();
        var line = usage + (visibleOptions.Count > 0 ? " [options]" : string.Empty)
            + string.Concat(this.arguments.Select(a => a.Required ? $" <{a.Name}>" : $" [<{a.Name}>]"));
        CM.WriteLine("Usage: ", new TextSpan(line, ConsoleColor.White));

        if (this.arguments.Count > 0)
        {
            CM.WriteLine();
            CM.WriteLine("Arguments:");
            WriteTable(this.arguments.Select(a => ($"<{a.Name}>", a.Description)));
        }
        if (visibleOptions.Count > 0)
        {
            CM.WriteLine();
            CM.WriteLine("Options:");
            WriteTable(visibleOptions.Select(o => (o.IsFlag ? o.Name : o.Name + "=<value>", o.HelpText)));
        }
    }

    private static void WriteTable(IEnumerable<(string Name, string Description)> rows)
    {
        var list = rows.ToList();
        // Zero for an empty list, since Max would throw on it.
        var width = list.Count > 0 ? list.Max(r => r.Name.Length) : 0;
        foreach (var (name, description) in list)
            CM.WriteLine("  ", new TextSpan(name.PadRight(width), ConsoleColor.White), "  ", description);
    }

    private sealed record OptionInfo(Type Type, string Name, string Description, bool IsFlag, bool Required, bool Undisclosed, string? DefaultValue, Type? EnumType)
    {
        public string HelpText
        {
            get
            {
                var text = this.Description;
                if (this.EnumType is not null)
                    text += $" ({string.Join('|', Enum.GetNames(this.EnumType).Select(n => n.ToLowerInvariant()))})";
                // A default is shown instead of "(required)" because it satisfies the requirement.
                if (this.DefaultValue is not null)
                    text += $" [default: {this.DefaultValue}]";
                else if (this.Required)
                    text += " (required)";
                return text.Trim();
            }
        }
    }
    private sealed record ArgumentInfo(Type Type, string Name, string Description, bool Required);
}
