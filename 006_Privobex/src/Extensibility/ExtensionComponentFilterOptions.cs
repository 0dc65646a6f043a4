using System;

namespace Privobex.Extensibility;

[Flags]
public enum ExtensionComponentFilterOptions
{
    None = 0,
    /// <summary>
    /// Also returns components marked obsolete, which are hidden from lists but can still be run.
    /// </summary>
    IncludeDisabled = 1
}
