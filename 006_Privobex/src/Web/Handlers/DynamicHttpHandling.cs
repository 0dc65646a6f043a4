using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.Web.Handlers;

/// <summary>
/// The registry of handlers that requests are mapped through, in the order added, and of the
/// assemblies whose [AjaxMethod] methods are served at "/0x44/assembly/type/method".
/// </summary>
public static class DynamicHttpHandling
{
    internal const string DelegatePrefix = "/0x44/";

    /// <summary>
    /// Keyed by simple assembly name, ignoring case; adding another assembly with the same name
    /// replaces the earlier one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Assembly> delegateAssemblies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches resolved paths; only paths that resolved to a method are stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MethodInfo> delegateMethods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copy-on-write: writers replace the whole array under the lock, so readers enumerate a
    /// snapshot without locking.
    /// </summary>
    private static volatile Handler[] handlers = [];
    private static readonly object syncLock = new();

    public static void AddDelegateHandlingAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        delegateAssemblies[assembly.GetName().Name] = assembly;
    }

    public static void AddHandler(Handler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (syncLock)
        {
            // Builds a new array instead of changing the old one, so an enumeration in progress is
            // undisturbed.
            handlers = [.. handlers, handler];
        }
    }
    public static void AddHandler(Func<GetHandlerParams, bool> predicate, Handler handler)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        AddHandler(new PredicateHandler(predicate, handler));
    }

    /// <summary>
    /// The URL of a method that answers the request itself through its context parameter.
    /// </summary>
    public static string GetProcessRequestDelegateUrl(Delegate method) => GetDelegateUrl(method);
    /// <summary>
    /// The URL of a method whose result is answered as JSON data for scripts.
    /// </summary>
    public static string GetJavascriptDataUrl(Delegate method) => GetDelegateUrl(method);

    internal static string GetDelegateUrl(Delegate method)
    {
        ArgumentNullException.ThrowIfNull(method);
        var info = method.Method;
        // Only static [AjaxMethod] methods get URLs, matching what FindDelegateMethod resolves.
        if (!info.IsStatic || info.GetCustomAttribute<AjaxMethodAttribute>() == null)
            throw new ArgumentException($"{info.DeclaringType?.FullName}.{info.Name} must be a static method marked with [AjaxMethod].", nameof(method));

        // E.g. "/0x44/MyAssembly/MyNamespace.MyType/MyMethod"; the path always has exactly three
        // segments after the prefix.
        return DelegatePrefix + info.DeclaringType.Assembly.GetName().Name + "/" + info.DeclaringType.FullName + "/" + info.Name;
    }

    internal static IHttpAsyncHandler GetHandler(AhHttpContext context)
    {
        var args = new GetHandlerParams(context, null, null, null);
        // Delegate URLs bypass the registered handlers; an unresolved method gives null even if a
        // handler would have matched.
        if (args.Url.StartsWith(DelegatePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var method = FindDelegateMethod(args.Url[DelegatePrefix.Length..]);
            return method != null ? new DelegateHandler(method) : null;
        }

        // The first handler that returns a handler wins, in the order added.
        foreach (var handler in handlers)
        {
            var result = handler.GetHttpHandler(args);
            if (result != null)
                return result;
        }

        return null;
    }

    private static MethodInfo FindDelegateMethod(string path)
    {
        if (delegateMethods.TryGetValue(path, out var cached))
            return cached;

        var parts = path.Split('/');
        // The path must be exactly assembly/type/method; extra or missing segments give null.
        if (parts.Length != 3 || !delegateAssemblies.TryGetValue(parts[0], out var assembly))
            return null;

        // Non-public static methods qualify too, provided they are marked [AjaxMethod].
        var methods = assembly.GetType(parts[1], false)?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == parts[2] && m.IsDefined(typeof(AjaxMethodAttribute)))
            .ToList();
        // Overloads sharing a name are ambiguous, so none of them is served.
        if (methods?.Count != 1)
            return null;

        return delegateMethods[path] = methods[0];
    }

    private sealed class PredicateHandler : Handler
    {
        private readonly Func<GetHandlerParams, bool> predicate;
        private readonly Handler handler;

        public PredicateHandler(Func<GetHandlerParams, bool> predicate, Handler handler)
        {
            this.predicate = predicate;
            this.handler = handler;
        }

        /// <summary>
        /// A false predicate skips the wrapped handler without consulting it.
        /// </summary>
        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args) => this.predicate(args) ? this.handler.GetHttpHandler(args) : null;
    }
}
