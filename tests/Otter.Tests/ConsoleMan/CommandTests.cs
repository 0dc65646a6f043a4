using Xunit;
using ConsoleMan;

namespace Otter.Tests.ConsoleMan;

public class CommandTests
{
    [Fact]
    public async Task ParsesCommandOptionsFlagsAndArguments()
    {
        // The command name matches regardless of case ("COPY"). Options take either "=value" or
        // the next argument, and "fast" maps to Mode.Fast.
        Assert.Equal(7, await Command.Create<Root>().ExecuteAsync(["COPY", "a.txt", "--mode=fast", "-v", "--to", "b.txt"]));
        Assert.Equal(("a.txt", "b.txt", Mode.Fast, true), Copy.Last);

        // Without --mode the default "slow" applies. Without -v the flag is false.
        Assert.Equal(7, await Command.Create<Root>().ExecuteAsync(["copy", "c.txt", "--to=d.txt"]));
        Assert.Equal(("c.txt", "d.txt", Mode.Slow, false), Copy.Last);

        // Each of these returns -1: the required --to is missing, "quick" is not a Mode, there is
        // an extra positional argument, or the command is unknown.
        Assert.Equal(-1, await Command.Create<Root>().ExecuteAsync(["copy", "a.txt"]));
        Assert.Equal(-1, await Command.Create<Root>().ExecuteAsync(["copy", "a.txt", "--to=b", "--mode=quick"]));
        Assert.Equal(-1, await Command.Create<Root>().ExecuteAsync(["copy", "a.txt", "b.txt", "--to=b"]));
        Assert.Equal(-1, await Command.Create<Root>().ExecuteAsync(["move"]));
    }

    private enum Mode { Slow, Fast }

    private sealed class Root : IConsoleCommandContainer
    {
        public static string Name => "tool";
        public static string Description => "Test tool";
        public static void Configure(ICommandBuilder builder) => builder.WithCommand<Copy>();
    }

    private sealed class Copy : IConsoleCommand
    {
        /// <summary>
        /// This is static because ExecuteAsync is static. It holds the parsed values of the last
        /// run for the asserts.
        /// </summary>
        public static (string, string, Mode, bool) Last;
        public static string Name => "copy";
        public static string Description => "Copies";
        public static void Configure(ICommandBuilder builder) => builder.WithArgument<Source>().WithOption<To>().WithOption<ModeOption>().WithOption<Verbose>();

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Last = (context.GetArgument<Source>(), context.GetOption<To>(), context.GetEnumValue<ModeOption, Mode>(), context.HasFlag<Verbose>());
            // 7 tells a completed run apart from the -1 returned when parsing fails.
            return Task.FromResult(7);
        }

        private sealed class Source : IConsoleArgument
        {
            public static string Name => "source";
            public static string Description => "Source file";
        }
        private sealed class To : IConsoleOption
        {
            public static bool Required => true;
            public static string Name => "--to";
            public static string Description => "Target file";
        }
        private sealed class ModeOption : IConsoleEnumOption<Mode>
        {
            public static string Name => "--mode";
            public static string Description => "Copy mode";
            public static string DefaultValue => "slow";
        }
        private sealed class Verbose : IConsoleFlagOption
        {
            public static string Name => "-v";
            public static string Description => "Verbose";
        }
    }
}
