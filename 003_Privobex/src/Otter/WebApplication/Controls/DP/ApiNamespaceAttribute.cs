/*
 * Attaches one or more URL prefixes to a class, optionally placed relative to the type in
 * RelativeTo; subclasses do not inherit it.
 */
using System;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ApiNamespaceAttribute : Attribute
    {
        public ApiNamespaceAttribute(string url)
        {
            this.Url = url;
        }

        public string Url { get; }
        public Type RelativeTo { get; set; }
    }
}
