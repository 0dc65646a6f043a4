/*
 * Marks a parameter as positional; the attribute holds no data.
 */
using System;

namespace Privobex.Consolation
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class PositionalArgumentAttribute : Attribute
    {
    }
}
