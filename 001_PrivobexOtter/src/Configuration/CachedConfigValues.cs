using System;
using System.Collections.Frozen;
using Privobex.Configuration;
using static Privobex.Configuration.ConfigTable;

namespace Privobex.Otter.Configuration
{
    internal static partial class CachedConfigValues
    {
        // Fast access to frequently reused configuration values.
        // A stale value for up to 2 minutes after a config change won't impact any behavior,
        // but usage needs to be assessed and configs should be prioritized accordingly,
        // in case of other frequently-used configs that can benefit from this approach.
        private static readonly LazyCached<FrozenDictionary<string, string?>> values = new LazyCached<FrozenDictionary<string, string?>>(ReadValues<ConfigSource>, TimeSpan.FromMinutes(2));

        /// <summary>
        /// Reads from the snapshot, which can be up to two minutes old. Unknown keys return null,
        /// just as a stored null does.
        /// </summary>
        public static string? GetValue(string key)
            => values.Value.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// Writes go straight to the config source and a null value is stored as an empty string.
        /// The cached snapshot still shows the old value until it expires or InvalidateCache is
        /// called.
        /// </summary>
        public static void SetValue(string key, string? value) 
            => WriteValue<ConfigSource>(key, value ?? string.Empty);

        /// <summary>
        /// Call after SetValue when the new value must be visible at once.
        /// </summary>
        public static void InvalidateCache()
            => values.Invalidate();
    }
}
