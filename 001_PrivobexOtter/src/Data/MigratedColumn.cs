/*
 * Names a column with a flag for lowering its case, converts implicitly from a plain string with
 * that flag off, and exposes a shared string-keyed lookup of column lists that is built empty.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Privobex.Otter.Data;

public sealed class MigratedColumn
{
    public MigratedColumn(string name, bool toLower = false)
    {
        this.Name = name;
        this.ToLower = toLower;
    }

    public static implicit operator MigratedColumn(string name) => new(name, false);

    public string Name { get; }
    public bool ToLower { get; }

    public static readonly FrozenDictionary<string, ImmutableArray<MigratedColumn>> ExplicitDefinitions = FrozenDictionary<string, ImmutableArray<MigratedColumn>>.Empty;
}
