/*
 * Describes one parameter of an API method: its reflected name, type and default value, plus an
 * out flag that comes from stored-procedure metadata.
 */
using System;
using System.Reflection;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodParameterInfo
    {
        public ApiMethodParameterInfo(ParameterInfo p, bool isOut = false)
        {
            this.Name = p.Name;
            this.Type = p.ParameterType;
            this.HasDefaultValue = p.HasDefaultValue;
            // DefaultValue stays null when there is no default.
            if (p.HasDefaultValue)
                this.DefaultValue = p.DefaultValue;
            this.IsOut = isOut;
        }

        public string Name { get; }
        public Type Type { get; }
        public object DefaultValue { get; }
        public bool HasDefaultValue { get; }
        public bool IsOut { get; }

        public string FriendlyTypeName
        {
            get
            {
                // Nullable types show their underlying name; for example, int? gives "Int32".
                return (Nullable.GetUnderlyingType(this.Type) ?? this.Type).Name;
            }
        }
    }
}
