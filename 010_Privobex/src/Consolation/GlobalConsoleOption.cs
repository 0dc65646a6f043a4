/*
 * Binds a console option to a static property, which it reads and writes through reflection with a
 * null target instance.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Consolation
{

    internal sealed class GlobalConsoleOption : ConsoleOption
    {
        private PropertyInfo property;

        public GlobalConsoleOption(PropertyInfo property)
            : base(property)
        {
            this.property = property;
            // Both bool and bool? properties count as flags, which SetFlag assigns directly
            // instead of parsing text.
            this.IsFlag = property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?);
            var dattr = (DefaultValueAttribute)Attribute.GetCustomAttribute(property, typeof(DefaultValueAttribute));
            if (dattr != null)
                this.DefaultValue = dattr.Value;
        }

        public override object CurrentValue => this.property.GetValue(null);

        public override void SetValue(string valueText)
        {
            // Text is parsed against the declared type, so an enum property accepts a member name
            // in any letter case.
            this.property.SetValue(null, this.ParseValue(valueText, this.property.PropertyType));
        }
        public override void SetFlag(bool enableDisable)
        {
            this.property.SetValue(null, enableDisable);
        }
    }
}
