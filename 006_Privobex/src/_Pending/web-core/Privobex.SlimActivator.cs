// Placeholder until the owner's type lands on main.
using System;

namespace Privobex;

public static class SlimActivator
{
    public static T CreateInstance<T>() => Activator.CreateInstance<T>();
}
