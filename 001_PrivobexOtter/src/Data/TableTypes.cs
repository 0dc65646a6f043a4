/*
 * Describes the rows that are sent to SQL Server as table-valued parameters. Each nested interface
 * pairs a static SqlMetaData column list with read-only properties and an explicit
 * ITableValuedInput.ToSqlDataRecord body. That body copies each property into the matching ordinal
 * of a new SqlDataRecord and writes DBNull for null optional values. The nested classes add
 * settable properties and inherit that default body, so callers fill a class instance and get a
 * record through the interface. Column order in each metadata array must match the ordinals used
 * by the Set calls.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Privobex.Data;
using Microsoft.Data.SqlClient.Server;

#nullable enable

namespace Privobex.Otter.Data;

public static class TableTypes
{
    public interface IDiscoveredRaftItemEntry : ITableValuedInput
    {
        /// <summary>
        /// Five columns, with ordinals 0 to 4 matching the Set calls below; a length of -1 marks
        /// Description_Text as NVarChar(max), while the two 200-length columns are bounded.
        /// </summary>
        private static readonly SqlMetaData[] metadata = [
            new SqlMetaData("Raft_Id", SqlDbType.Int),
            new SqlMetaData("RaftItemType_Code", SqlDbType.Int),
            new SqlMetaData("RaftItem_Name", SqlDbType.VarChar, 200),
            new SqlMetaData("DisplayName_Text", SqlDbType.NVarChar, 200),
            new SqlMetaData("Description_Text", SqlDbType.NVarChar, -1)
        ];

        public int Raft_Id { get; }
        public int RaftItemType_Code { get; }
        /// <summary>
        /// Non-nullable, so ToSqlDataRecord writes it with no DBNull branch, unlike the two
        /// optional text columns.
        /// </summary>
        public string RaftItem_Name { get; }
        public string? DisplayName_Text { get; }
        public string? Description_Text { get; }

        SqlDataRecord ITableValuedInput.ToSqlDataRecord()
        {
            // A new record is built on every call, but all records from this interface share the
            // one static metadata array, so the array must not be changed.
            var record = new SqlDataRecord(metadata);
            record.SetInt32(0, this.Raft_Id);
            record.SetInt32(1, this.RaftItemType_Code);
            record.SetString(2, this.RaftItem_Name);
            // A null display name becomes SQL NULL in column 3; any other value, including an
            // empty string, is written as text.
            if (this.DisplayName_Text == null) record.SetDBNull(3); else record.SetString(3, this.DisplayName_Text);
            if (this.Description_Text == null) record.SetDBNull(4); else record.SetString(4, this.Description_Text);
            return record;
        }
    }
    public interface IScopedExecutionLogEntry : ITableValuedInput
    {
        /// <summary>
        /// Log text travels as VarBinary(max) bytes rather than a string column, so its encoding is
        /// whatever the caller put into the byte array.
        /// </summary>
        private static readonly SqlMetaData[] metadata = [
            new SqlMetaData("LogEntry_Sequence", SqlDbType.Int),
            new SqlMetaData("LogEntry_Level", SqlDbType.Int),
            new SqlMetaData("LogEntry_Text", SqlDbType.VarBinary, -1),
            new SqlMetaData("LogEntry_Date", SqlDbType.DateTime)
        ];

        public int LogEntry_Sequence { get; }
        public int LogEntry_Level { get; }
        public byte[] LogEntry_Text { get; }
        public DateTime LogEntry_Date { get; }

        SqlDataRecord ITableValuedInput.ToSqlDataRecord()
        {
            var record = new SqlDataRecord(metadata);
            record.SetInt32(0, this.LogEntry_Sequence);
            record.SetInt32(1, this.LogEntry_Level);
            // The byte array is wrapped in a SqlBinary because column 2 is declared as binary
            // rather than as a string type.
            record.SetSqlBinary(2, new SqlBinary(this.LogEntry_Text));
            // Column 3 is SQL datetime, which covers only the years 1753 to 9999 and rounds times
            // to about a three-hundredth of a second, so a .NET DateTime can lose precision here.
            record.SetDateTime(3, this.LogEntry_Date);
            return record;
        }
    }
    public interface IServerConfigurationEntry : ITableValuedInput
    {
        /// <summary>
        /// DriftDetected_Indicator is declared as Char(1), so it is meant to carry a
        /// single-character flag, and the configuration body uses the SQL xml type.
        /// </summary>
        private static readonly SqlMetaData[] metadata = [
            new SqlMetaData("ServerConfigurationType_Name", SqlDbType.NVarChar, 50),
            new SqlMetaData("ServerConfigurationKey_Name", SqlDbType.NVarChar, 255),
            new SqlMetaData("DriftDetected_Indicator", SqlDbType.Char, 1),
            new SqlMetaData("CollectedFor_ServerRole_Id", SqlDbType.Int),
            new SqlMetaData("ServerConfiguration_Configuration", SqlDbType.Xml)
        ];

        public string ServerConfigurationType_Name { get; }
        public string ServerConfigurationKey_Name { get; }
        public string? DriftDetected_Indicator { get; }
        public int? CollectedFor_ServerRole_Id { get; }
        public string? ServerConfiguration_Configuration { get; }

        SqlDataRecord ITableValuedInput.ToSqlDataRecord()
        {
            var record = new SqlDataRecord(metadata);
            record.SetString(0, this.ServerConfigurationType_Name);
            record.SetString(1, this.ServerConfigurationKey_Name);
            if (this.DriftDetected_Indicator == null) record.SetDBNull(2); else record.SetString(2, this.DriftDetected_Indicator);
            // The null check comes first, so GetValueOrDefault only ever unwraps a present value:
            // null becomes DBNull, and a role id of 7 is written as 7.
            if (this.CollectedFor_ServerRole_Id == null) record.SetDBNull(3); else record.SetInt32(3, this.CollectedFor_ServerRole_Id.GetValueOrDefault());
            // The XML payload is supplied as a string and set into an xml-typed column, so the
            // text must be XML that the server can accept.
            if (this.ServerConfiguration_Configuration == null) record.SetDBNull(4); else record.SetString(4, this.ServerConfiguration_Configuration);
            return record;
        }
    }
    public interface IServerContainerConfigurationEntry : ITableValuedInput
    {
        /// <summary>
        /// Six columns; the container name, container id and image id are required, while the image
        /// tag, role id and details are nullable.
        /// </summary>
        private static readonly SqlMetaData[] metadata = [
            new SqlMetaData("Container_Name", SqlDbType.VarChar, 128),
            new SqlMetaData("Container_Id", SqlDbType.VarChar, 128),
            new SqlMetaData("Image_Tag_Name", SqlDbType.VarChar, 256),
            new SqlMetaData("Image_Id", SqlDbType.VarChar, 128),
            new SqlMetaData("CollectedFor_ServerRole_Id", SqlDbType.Int),
            new SqlMetaData("ContainerDetails_Configuration", SqlDbType.Xml)
        ];

        public string Container_Name { get; }
        public string Container_Id { get; }
        public string? Image_Tag_Name { get; }
        public string Image_Id { get; }
        public int? CollectedFor_ServerRole_Id { get; }
        public string? ContainerDetails_Configuration { get; }

        SqlDataRecord ITableValuedInput.ToSqlDataRecord()
        {
            var record = new SqlDataRecord(metadata);
            record.SetString(0, this.Container_Name);
            record.SetString(1, this.Container_Id);
            // Ordinals 2 and 3 are handled differently: the image tag may be NULL, but Image_Id at
            // ordinal 3 is always written as a string.
            if (this.Image_Tag_Name == null) record.SetDBNull(2); else record.SetString(2, this.Image_Tag_Name);
            record.SetString(3, this.Image_Id);
            if (this.CollectedFor_ServerRole_Id == null) record.SetDBNull(4); else record.SetInt32(4, this.CollectedFor_ServerRole_Id.GetValueOrDefault());
            if (this.ContainerDetails_Configuration == null) record.SetDBNull(5); else record.SetString(5, this.ContainerDetails_Configuration);
            return record;
        }
    }
    /// <summary>
    /// The "element N" comments on these properties give the record ordinal that each property
    /// fills in ToSqlDataRecord.
    /// </summary>
    public class DiscoveredRaftItemEntry : IDiscoveredRaftItemEntry
    {
        /// <summary>element 0</summary>
        public int Raft_Id { get; set; }
        /// <summary>element 1</summary>
        public int RaftItemType_Code { get; set; }
        /// <summary>element 2</summary>
        public string RaftItem_Name { get; set; }
        /// <summary>element 3</summary>
        public string? DisplayName_Text { get; set; }
        /// <summary>element 4</summary>
        public string? Description_Text { get; set; }
    }
    /// <summary>
    /// Settable implementation of IScopedExecutionLogEntry; the caller provides the byte-encoded
    /// text and a date that fits the SQL datetime range.
    /// </summary>
    public class ScopedExecutionLogEntry : IScopedExecutionLogEntry
    {
        /// <summary>element 0</summary>
        public int LogEntry_Sequence { get; set; }
        /// <summary>element 1</summary>
        public int LogEntry_Level { get; set; }
        /// <summary>element 2</summary>
        public byte[] LogEntry_Text { get; set; }
        /// <summary>element 3</summary>
        public DateTime LogEntry_Date { get; set; }
    }
    /// <summary>
    /// Settable implementation of IServerConfigurationEntry; leaving an optional property null
    /// produces SQL NULL in the record.
    /// </summary>
    public class ServerConfigurationEntry : IServerConfigurationEntry
    {
        /// <summary>element 0</summary>
        public string ServerConfigurationType_Name { get; set; }
        /// <summary>element 1</summary>
        public string ServerConfigurationKey_Name { get; set; }
        /// <summary>element 2</summary>
        public string? DriftDetected_Indicator { get; set; }
        /// <summary>element 3</summary>
        public int? CollectedFor_ServerRole_Id { get; set; }
        /// <summary>element 4</summary>
        public string? ServerConfiguration_Configuration { get; set; }
    }
    /// <summary>
    /// Settable implementation of IServerContainerConfigurationEntry; the three non-nullable string
    /// properties are written without a null check.
    /// </summary>
    public class ServerContainerConfigurationEntry : IServerContainerConfigurationEntry
    {
        /// <summary>element 0</summary>
        public string Container_Name { get; set; }
        /// <summary>element 1</summary>
        public string Container_Id { get; set; }
        /// <summary>element 2</summary>
        public string? Image_Tag_Name { get; set; }
        /// <summary>element 3</summary>
        public string Image_Id { get; set; }
        /// <summary>element 4</summary>
        public int? CollectedFor_ServerRole_Id { get; set; }
        /// <summary>element 5</summary>
        public string? ContainerDetails_Configuration { get; set; }
    }
}
