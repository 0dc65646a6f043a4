/*
 * Describes one command-line option from reflection metadata on a member. The name comes from
 * ConsoleOptionAttribute, or else from the member's own name with underscores turned into hyphens.
 * Aliases compare case-insensitively, and a DescriptionAttribute supplies the help text.
 * Subclasses decide where values are stored, and ParseValue turns the text into the target type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.Consolation
{
    internal abstract class ConsoleOption
    {
        protected ConsoleOption(ICustomAttributeProvider source)
        {
            // dynamic lets the Attribute.GetCustomAttribute overload for the runtime member type
            // be chosen, and the source must expose a Name property at runtime; for example, an
            // unattributed "log_file" becomes "log-file".
            this.Name = ((ConsoleOptionAttribute)Attribute.GetCustomAttribute((dynamic)source, typeof(ConsoleOptionAttribute)))?.Name
                ?? ((string)((dynamic)source).Name).Replace('_', '-');
            // Aliases are inherited, and aliases that differ only in case collapse into one.
            this.Aliases = new HashSet<string>(source.GetCustomAttributes(typeof(ConsoleAliasAttribute), true).Cast<ConsoleAliasAttribute>().Select(a => a.Alias), StringComparer.OrdinalIgnoreCase);

            var desc = (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute((dynamic)source, typeof(System.ComponentModel.DescriptionAttribute));
            if (desc != null)
                this.Description = desc.Description;
        }

        public string Name { get; }
        public HashSet<string> Aliases { get; }
        public string Description { get; }
        public bool IsFlag { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object CurrentValue { get; }

        public abstract void SetValue(string valueText);
        public abstract void SetFlag(bool enableDisable);

        protected object ParseValue(string valueText, Type targetType)
        {
            if (targetType == typeof(string))
                return valueText;

            // A nullable target converts through its underlying type, so for int? the text "5"
            // becomes the int 5.
            var convertType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            try
            {
                if (convertType.IsEnum)
                    return Enum.Parse(convertType, valueText, true);
                else
                    return Convert.ChangeType(valueText, convertType);
            }
            catch
            {
                // Every conversion failure, whether bad text, a null value or a wrong enum name,
                // is reported as this single argument error.
                throw new ConsoleArgumentException($"Invalid value for {this.Name}: Could not convert \"{valueText}\" to a valid {convertType.Name}");
            }
        }
    }
}
