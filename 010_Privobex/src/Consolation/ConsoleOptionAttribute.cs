/*
 * Marks a property as a console option. A null Name tells ConsoleOption to derive the name from
 * the property.
 */
using System;

namespace Privobex.Consolation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ConsoleOptionAttribute : Attribute
    {
        public ConsoleOptionAttribute()
        {
        }
        public ConsoleOptionAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }
    }
}
