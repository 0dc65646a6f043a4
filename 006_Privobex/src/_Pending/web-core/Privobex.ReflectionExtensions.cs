// Placeholder until the owner's type lands on main.
using System;
using System.Reflection;

namespace Privobex;

public static class ReflectionExtensions
{
    public static T GetCustomAttribute<T>(this MemberInfo member) where T : Attribute => CustomAttributeExtensions.GetCustomAttribute<T>(member);
}
