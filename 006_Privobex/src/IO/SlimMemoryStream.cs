#nullable enable
using System.IO;

namespace Privobex.IO;

/// <summary>
/// An in-memory stream.
/// </summary>
public sealed class SlimMemoryStream : MemoryStream
{
}
