#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.Extensibility;

public sealed class ExtensionLoadResult
{
    internal ExtensionLoadResult(IReadOnlyList<Exception> loadExceptions) => this.LoadExceptions = loadExceptions;

    /// <summary>
    /// A partial load that recorded loader exceptions counts as not loaded, even though it may
    /// still have components.
    /// </summary>
    public bool Loaded => this.LoadExceptions.Count == 0;
    public IReadOnlyList<Exception> LoadExceptions { get; }
}
