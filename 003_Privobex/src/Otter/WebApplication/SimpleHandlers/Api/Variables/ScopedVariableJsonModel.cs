/*
 * Request-body shape for a variable scoped by server, role or environment name, deserialized by
 * Json.NET with name and value required. Equality and hashing ignore value and sensitivity, so two
 * entries naming the same variable and scope compare equal even when their values differ.
 */
using System;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class ScopedVariableJsonModel : IEquatable<ScopedVariableJsonModel>
    {
        /// <summary>
        /// Required.Always makes deserialization fail when the property is absent or null.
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
        /// Compares the name and each scope name case-insensitively. Two null scope names match,
        /// but a null and an empty string do not.
        /// </summary>
        public static bool Equals(ScopedVariableJsonModel var1, ScopedVariableJsonModel var2)
        {
            if (ReferenceEquals(var1, var2))
                return true;
            if (var1 == null | var2 == null)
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
        /// Hashing only the name keeps equal models, whose names match ignoring case, in the same
        /// bucket.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    }
}
