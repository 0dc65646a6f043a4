using System;

namespace Privobex.Extensibility.RaftRepositories;

[Flags]
public enum OpenRaftOptions
{
    None = 0,
    /// <summary>
    /// Aliases share values: Default equals None, OpenForRead equals ReadOnly; Full is 64 | 128 =
    /// 192.
    /// </summary>
    Default = None,
    ReadOnly = 1,
    OpenForRead = ReadOnly,
    BypassSecurity = 2,
    Cached = 4,
    OptimizeLoadTime = 8,
    DisableOptimization = 16,
    WillUpdateContent = 32,
    IncludePlans = 64,
    ExecutableChecks = 128,
    OverrideEnvironment = 256,
    SkipCredentialInitialization = 512,
    SkipReleaseInitialization = 1024,
    Active = 2048,
    Full = IncludePlans | ExecutableChecks
}
