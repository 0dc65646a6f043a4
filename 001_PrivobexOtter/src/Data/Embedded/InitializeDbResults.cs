/*
 * Holds an embedded database setup run's process output and connection string. Success means exit
 * code zero.
 */
using System.Collections.Immutable;
using Privobex.ExecutionEngine;

#nullable enable

namespace Privobex.Otter.Data.Embedded;

public sealed record class InitializeDbResults(ProcessOutput ProcessOutput, string ConnectionString)
{
    public bool Succeeded => this.ProcessOutput.ExitCode == 0;
}
