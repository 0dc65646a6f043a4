/*
 * Holds captured process output lines, each marked as error output or normal output, together with
 * the exit code.
 */
using System.Collections.Immutable;

#nullable enable

namespace Privobex.Otter.Data.Embedded;

public readonly record struct ProcessOuputLine(string Text, bool Error = false);

public sealed record class ProcessOutput(ImmutableArray<ProcessOuputLine> Lines, int ExitCode);
