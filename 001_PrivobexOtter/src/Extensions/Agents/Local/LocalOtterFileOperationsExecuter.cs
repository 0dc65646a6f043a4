/*
 * Pins the local file executer's base working directory to the configured
 * Execution.DefaultWorkingDirectory. It throws instead of substituting a default when that setting
 * is empty or relative.
 */
using System;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.Otter.Extensions.Agents.Local;

/// <summary>
/// Implements <see cref="IFileOperationsExecuter"/> as a local executer.
/// </summary>
internal sealed class LocalOtterFileOperationsExecuter : LocalFileOperationsExecuter
{
    public override string GetBaseWorkingDirectory()
    {
        // An empty value or a relative one such as "work" throws; a rooted value is returned
        // unchanged.
        if (string.IsNullOrEmpty(OtterConfig.Execution.DefaultWorkingDirectory) || !PathEx.IsPathRooted(OtterConfig.Execution.DefaultWorkingDirectory))
            throw new InvalidOperationException("The Execution.DefaultWorkingDirectory configuration value is not set to an absolute path.");
        return OtterConfig.Execution.DefaultWorkingDirectory;
    }
}
