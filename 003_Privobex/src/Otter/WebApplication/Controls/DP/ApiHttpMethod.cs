/*
 * Flags enum of HTTP methods; each named method has its own bit, so several can be combined in one
 * value.
 */
using System;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [Flags]
    public enum ApiHttpMethod
    {
        All = 0,
        Delete = 1,
        Get = 2,
        Head = 4,
        Options = 8,
        Post = 16,
        Put = 32,
        Trace = 64
    }
}
