/*
 * Marks a parameter as requiring a value; it holds no data.
 */
using System;

namespace Privobex.Consolation
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class RequiredValueAttribute : Attribute
    {
    }
}
