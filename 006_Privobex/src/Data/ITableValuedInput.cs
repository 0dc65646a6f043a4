using Microsoft.Data.SqlClient.Server;

namespace Privobex.Data;

/// <summary>
/// A row of a table-valued procedure argument.
/// </summary>
public interface ITableValuedInput
{
    SqlDataRecord ToSqlDataRecord();
}
