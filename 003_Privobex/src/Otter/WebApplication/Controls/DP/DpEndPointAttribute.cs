/*
 * Marker attribute with no members, allowed once per class and not inherited.
 */
using System;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class DpEndPointAttribute : Attribute
    {
    }
}
