/*
 * Carries one variable's name together with the server, role, environment, application and
 * application-group ids that scope it, and stores a text value for that scope through the database
 * context. Instances come either from a variable table row or from explicit ids. They compare by
 * name, ignoring case, plus every scope id, and WriteValueAsync picks a value type from the text's
 * prefix before creating or updating the stored row.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Domains;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class ResolvedVariable : IEquatable<ResolvedVariable>
    {
        /// <summary>
        /// Copies the name and the server, role and environment ids from a table row; the
        /// application and application-group ids stay null.
        /// </summary>
        public ResolvedVariable(Privobex.Otter.Data.Tables.Variables v)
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

        /// <summary>
        /// Static equality so null operands are handled: the same reference (including both null)
        /// is true and one null is false. Otherwise the names must match ignoring case and each
        /// nullable id must match, where two nulls count as equal but null and a number do not.
        /// </summary>
        public static bool Equals(ResolvedVariable var1, ResolvedVariable var2)
        {
            if (ReferenceEquals(var1, var2))
                return true;

            if (var1 == null || var2 == null)
                return false;

            return string.Equals(var1.Name, var2.Name, StringComparison.OrdinalIgnoreCase)
                && var1.ServerId == var2.ServerId
                && var1.RoleId == var2.RoleId
                && var1.EnvironmentId == var2.EnvironmentId
                && var1.ApplicationId == var2.ApplicationId
                && var1.ApplicationGroupId == var2.ApplicationGroupId;
        }

        public bool Equals(ResolvedVariable other) => Equals(this, other);

        public override bool Equals(object obj) => this.Equals(obj as ResolvedVariable);
        /// <summary>
        /// Hashes only the name, ignoring case, which stays consistent with Equals because equal
        /// variables always share a case-insensitive name; a null name hashes as empty text.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

        public Task WriteValueAsync(Context db, string value, bool sensitive)
        {
            // A null value is stored as empty text, which then falls through to Scalar.
            value = value ?? string.Empty;

            string type;
            // The prefix picks the type: "@(a, b)" becomes Vector, text starting "%(" becomes Map,
            // and anything else, such as "abc", is Scalar.
            if (value.StartsWith("@("))
                type = VariableValueType.Vector;
            else if (value.StartsWith("%("))
                type = VariableValueType.Map;
            else
                type = VariableValueType.Scalar;

            // The text is written as UTF-8 bytes together with the sensitivity flag passed in.
            return db.Variables_CreateOrUpdateVariableAsync(
                Variable_Name: this.Name,
                VariableType: type,
                Value_Text: PrivobexLib.UTF8Encoding.GetBytes(value),
                Server_Id: this.ServerId,
                Environment_Id: this.EnvironmentId,
                ServerRole_Id: this.RoleId,
                Application_Id: null,
                ApplicationGroup_Id: null,
                IsSensitive: sensitive,
                Frozen: false,
                ContextPath: null
            );
        }
    }
}
