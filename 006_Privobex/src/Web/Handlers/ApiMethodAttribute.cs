/*
 * Marks a method as an API endpoint at a URL; several may be stacked, and each accepts GET and
 * POST unless Methods says otherwise.
 */
using System;
using Privobex.Web.DP;

namespace Privobex.Web.Handlers
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed class ApiMethodAttribute : Attribute
    {
        public ApiMethodAttribute(string url)
        {
            this.Url = url;
        }

        public ApiHttpMethod Methods { get; set; } = ApiHttpMethod.Get | ApiHttpMethod.Post;
        public string Url { get; }
    }
}
