/*
 * Identifies a raft by numeric id, by name, or by both, and fills in whichever half is missing
 * from two static caches built from the rafts table. TryGetId and TryGetName each reload their
 * whole map from the database on a miss. InvalidateCache drops both maps so the next lookup
 * reloads them.
 */
using System.Collections.Immutable;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Rafts;

public readonly struct RaftId : IEquatable<RaftId>
{
    /// <summary>
    /// Name-to-id cache with case-insensitive keys; it is null until the first lookup and again
    /// after InvalidateCache.
    /// </summary>
    private static ImmutableDictionary<string, int>? idLookup;
    private static ImmutableSortedDictionary<int, string>? nameLookup;

    private readonly int id;
    private readonly string? name;

    public RaftId(int id)
    {
        this.id = id;
        this.name = null;
    }
    public RaftId(string name)
    {
        this.name = name;
        this.id = 0;
    }
    public RaftId(int id, string name)
    {
        this.id = id;
        this.name = name;
    }

    /// <summary>
    /// An id that cannot be resolved converts to null rather than 0.
    /// </summary>
    public static implicit operator int?(RaftId id) => id.Id == 0 ? null : id.Id;
    public static implicit operator string?(RaftId id) => id.Name;

    public static RaftId DefaultRaftId => new(RaftRepository2.DefaultName)
    {
    };

    /// <summary>
    /// A stored positive id wins; otherwise the name is looked up, so RaftId("x") reports 0 when no
    /// raft named x exists.
    /// </summary>
    public int Id => this.id > 0 ? this.id : (TryGetId(this.name) ?? 0);
    public string? Name => string.IsNullOrEmpty(this.name) ? TryGetName(this.id) : this.name;
    public bool Valid => this.id != 0 || this.name != null;
    public bool IsDefault => string.Equals(this.Name, RaftRepository2.DefaultName, StringComparison.OrdinalIgnoreCase);

    public static int? TryGetId(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var lookup = idLookup;
        if (lookup != null && lookup.TryGetValue(name, out int id))
            return id;

        // A miss rebuilds the whole map from the rafts table, so rafts added later are found
        // without calling InvalidateCache.
        lookup = DB.Context.Default.Rafts_GetRafts().ToImmutableDictionary(
            r => r.Raft_Name,
            r => r.Raft_Id,
            StringComparer.OrdinalIgnoreCase
        );
        idLookup = lookup;

        return lookup.TryGetValue(name, out id) ? id : null;
    }

    public static string? TryGetName(int id)
    {
        if (id <= 0)
            return null;

        var lookup = nameLookup;
        if (lookup != null && lookup.TryGetValue(id, out var name))
            return name;

        lookup = DB.Context.Default.Rafts_GetRafts().ToImmutableSortedDictionary(
            r => r.Raft_Id,
            r => r.Raft_Name
        );
        nameLookup = lookup;

        return lookup.TryGetValue(id, out name) ? name : null;
    }
    public static void InvalidateCache()
    {
        nameLookup = null;
        idLookup = null;
    }

    public override string ToString() => this.Name!;

    /// <summary>
    /// Compares the stored fields, not the resolved ones: RaftId(5) and RaftId("x") are unequal
    /// even if raft 5 is named x. Two instances with neither field set are equal.
    /// </summary>
    public bool Equals(RaftId other)
    {
        if (this.id != 0 && this.id == other.id)
            return true;

        if (this.name != null && this.name.Equals(other.name, StringComparison.OrdinalIgnoreCase))
            return true;

        return !this.Valid && !other.Valid;
    }
    public override bool Equals(object? obj) => (obj is RaftId id) && this.Equals(id);
    public override int GetHashCode() => 0; // values would never match again (name could change)
}
