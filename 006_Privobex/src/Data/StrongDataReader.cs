using System.Collections.Generic;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Maps the rows of a reader onto objects whose property names match the column names.
/// </summary>
public static class StrongDataReader
{
    /// <summary>
    /// Lazily reads the current result set and disposes the reader when enumeration ends.
    /// </summary>
    public static IEnumerable<T> Read<T>(this IGenericDbReader reader)
    {
        using (reader)
        {
            var map = RowMapper<T>.Create(reader);
            while (reader.Read())
                yield return map.ReadRow(reader);
        }
    }
}
