// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Configuration;

/// <summary>
/// Names the source that a settings class reads its values from.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ConfigTableAttribute<TSource> : Attribute where TSource : IConfigTableSource
{
}
