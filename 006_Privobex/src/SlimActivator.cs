#nullable enable
using System;
using System.Linq.Expressions;

namespace Privobex;

/// <summary>
/// Creates instances through a compiled constructor call, built once per type, instead of reflection on every call.
/// </summary>
public static class SlimActivator
{
    public static T CreateInstance<T>() where T : new() => Factory<T>.Create();

    private static class Factory<T> where T : new()
    {
        public static readonly Func<T> Create = Expression.Lambda<Func<T>>(Expression.New(typeof(T))).Compile();
    }
}
