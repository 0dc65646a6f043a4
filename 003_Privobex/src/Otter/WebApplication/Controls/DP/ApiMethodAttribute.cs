/*
 * Marks a method as an API endpoint at a URL. A method may carry several, and each accepts GET and
 * POST unless Methods is narrowed.
 */
using System;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed class ApiMethodAttribute : Attribute
    {
        public ApiHttpMethod Methods { get; set; } = ApiHttpMethod.Get | ApiHttpMethod.Post;

        public ApiMethodAttribute(string url)
        {
            this.Url = url;
        }

        public string Url { get; }
    }
}
