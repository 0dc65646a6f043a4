/*
 * A marker attribute with no data, allowed once per property and not inherited by overriding
 * properties.
 */
using System;

namespace Privobex.Otter.WebApplication._ToPrivobexLib.Web.DP
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class DpComputedUrlAttribute : Attribute
    {
        public DpComputedUrlAttribute()
        {
        }
    }
}
