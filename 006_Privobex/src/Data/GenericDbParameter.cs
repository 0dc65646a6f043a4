using System.Collections;
using System.Data;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// One argument of a stored procedure call, independent of the database engine.
/// </summary>
public sealed class GenericDbParameter
{
    public GenericDbParameter(string name, DbType dbType, int size, ParameterDirection direction, object? value)
    {
        this.Name = name;
        this.DbType = dbType;
        this.Size = size;
        this.Direction = direction;
        this.Value = value;
    }
    /// <summary>
    /// A table-valued argument; the rows are <see cref="ITableValuedInput"/> or SqlDataRecord values.
    /// </summary>
    public GenericDbParameter(string name, IEnumerable tableRows)
    {
        this.Name = name;
        this.DbType = DbType.Object;
        this.Size = -1;
        this.Direction = ParameterDirection.Input;
        this.Value = tableRows;
        this.Structured = true;
    }

    public string Name { get; }
    public DbType DbType { get; }
    public int Size { get; }
    public ParameterDirection Direction { get; }
    public bool Structured { get; }
    public object? Value { get; set; }
}
