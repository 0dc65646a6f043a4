using System;

namespace Privobex.Extensibility;

/// <summary>
/// Flags: values are powers of two so products combine, e.g. Otter | ProGet = 6.
/// </summary>
[Flags]
public enum PrivobexProduct
{
    None = 0,
    BuildMaster = 1,
    Otter = 2,
    ProGet = 4
}
