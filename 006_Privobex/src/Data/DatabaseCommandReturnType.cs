namespace Privobex.Data;

/// <summary>
/// Passed through to CreateCommand. The base context itself only ever requests NonQuery, Query or
/// Table.
/// </summary>
public enum DatabaseCommandReturnType
{
    NonQuery,
    Query,
    Table,
    MultipleResultSets,
    SqlDataReader
}
