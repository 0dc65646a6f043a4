/*
 * Gives a class an API URL with an optional RelativeTo type; several may be applied to one class.
 */
using System;
using System.Web;

namespace Privobex.Web.Handlers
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
