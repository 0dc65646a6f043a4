/*
 * Identifies a variable by its name plus optional server, role, environment, application,
 * application group and project ids, and writes a value for it through a create-or-update database
 * call. Equality compares names case-insensitively and compares every scope id, with two nulls
 * counting as equal.
 */
using System;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using System.Threading.Tasks;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class ResolvedVariable : IEquatable<ResolvedVariable>
    {
        /// <summary>
        /// Builds the variable from a stored variable row. Only name, server, role and environment
        /// are copied, so the other scope ids stay null.
        /// </summary>
        public ResolvedVariable(Data.Tables.Variables v)
        {
            this.Name = v.Variable_Name;
            this.ServerId = v.Server_Id;
            this.RoleId = v.ServerRole_Id;
            this.EnvironmentId = v.Environment_Id;
        }
        public ResolvedVariable(string name, int? serverId, int? roleId, int? environmentId, int? applicationId, int? applicationGroupId)
        {
            this.Name = name;
            this.ServerId = serverId;
            this.RoleId = roleId;
            this.EnvironmentId = environmentId;
            this.ApplicationId = applicationId;
            this.ApplicationGroupId = applicationGroupId;
        }

        public string Name { get; }
        public int? ServerId { get; }
        public int? RoleId { get; }
        public int? EnvironmentId { get; }
        public int? ApplicationId { get; }
        public int? ApplicationGroupId { get; }
        public int? ProjectId { get; }

        public static bool Equals(ResolvedVariable var1, ResolvedVariable var2)
        {
            if (ReferenceEquals(var1, var2))
                return true;
            if (var1 == null | var2 == null)
                return false;

            return string.Equals(var1.Name, var2.Name, StringComparison.OrdinalIgnoreCase)
                && var1.ServerId == var2.ServerId
                && var1.RoleId == var2.RoleId
                && var1.EnvironmentId == var2.EnvironmentId
                && var1.ApplicationId == var2.ApplicationId
                && var1.ApplicationGroupId == var2.ApplicationGroupId
                && var1.ProjectId == var2.ProjectId;
        }
        public bool Equals(ResolvedVariable other) => Equals(this, other);
        public override bool Equals(object obj) => this.Equals(obj as ResolvedVariable);
        /// <summary>
        /// Hashes only the name, case-insensitively, so equal instances share a hash. Variables
        /// with one name but different scopes fall into the same bucket and are told apart by
        /// Equals.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

        public Task WriteValueAsync(DB.Context db, string value, bool sensitive)
        {
            value = value ?? string.Empty;
            string valueType;
            // The prefix picks the stored value type: "@(...)" gives V, "%(...)" gives M, and
            // anything else, including an empty or null value, gives S.
            if (value.StartsWith("@("))
                valueType = "V";
            else if (value.StartsWith("%("))
                valueType = "M";
            else
                valueType = "S";

            // The value is stored as UTF-8 bytes, so a null value becomes an empty byte array.
            return db.Variables_CreateOrUpdateVariableAsync(
                Variable_Name: this.Name,
                ValueType_Code: valueType,
                Variable_Value: PrivobexLib.UTF8Encoding.GetBytes(value),
                Server_Id: this.ServerId,
                Environment_Id: this.EnvironmentId,
                ServerRole_Id: this.RoleId,
                Sensitive_Indicator: sensitive
            );
        }
    }
}
