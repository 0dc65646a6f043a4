using System;

namespace Privobex.Configuration;

/// <summary>
/// Marks a class whose settings are read from and written to <typeparamref name="TSource"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ConfigTableAttribute<TSource> : Attribute where TSource : IConfigTableSource
{
}
