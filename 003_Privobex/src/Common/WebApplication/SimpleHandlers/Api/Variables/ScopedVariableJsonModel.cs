/*
 * Binds one scoped variable from JSON, with its name, value, sensitivity flag and optional server,
 * role and environment given by name, and defines equality over the name and those three scope
 * names.
 */
using System;
using Newtonsoft.Json;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class ScopedVariableJsonModel : IEquatable<ScopedVariableJsonModel>
    {
        /// <summary>
        /// Required.Always makes Newtonsoft.Json fail deserialization when name or value is absent
        /// or null; the other properties may be omitted.
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }
        [JsonProperty("value", Required = Required.Always)]
        public string Value { get; set; }
        [JsonProperty("sensitive")]
        public bool Sensitive { get; set; }
        [JsonProperty("server")]
        public string Server { get; set; }
        [JsonProperty("role")]
        public string ServerRole { get; set; }
        [JsonProperty("environment")]
        public string Environment { get; set; }

        /// <summary>
        /// Value and Sensitive are ignored, so two entries for the same name and scope are equal
        /// even with different values; each string is compared ignoring case and two nulls count as
        /// equal.
        /// </summary>
        public static bool Equals(ScopedVariableJsonModel var1, ScopedVariableJsonModel var2)
        {
            if (ReferenceEquals(var1, var2))
                return true;

            if (var1 == null || var2 == null)
                return false;

            if (!string.Equals(var1.Name, var2.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(var1.Server, var2.Server, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(var1.ServerRole, var2.ServerRole, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(var1.Environment, var2.Environment, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        public bool Equals(ScopedVariableJsonModel other) => Equals(this, other);

        public override bool Equals(object obj) => this.Equals(obj as ScopedVariableJsonModel);
        /// <summary>
        /// Name-only hash, consistent with Equals since equal models always share a
        /// case-insensitive name.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    }
}
