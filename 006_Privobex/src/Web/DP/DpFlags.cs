/*
 * Bit flags for HTTP methods that combine with |, so Get | Post = 2 + 16 = 18. All has no bits
 * set, so Get | All is just Get.
 */
using System;

namespace Privobex.Web.DP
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
        Put = 0x20,
        Trace = 0x40
    }

    public enum DpStatusType
    {
        Success = 0,
        NotApplicable = 1,
        Pending = 2,
        Loading = 3,
        Warning = 4,
        Failed = 5
    }
}
