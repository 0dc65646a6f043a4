#nullable enable
using System;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Typed helpers that run a delegate's method through an <see cref="IRemoteMethodExecuter"/>.
/// </summary>
public static class RemoteMethodExecuter
{
    public static async Task<TResult> InvokeFuncAsync<TResult>(this IRemoteMethodExecuter executer, Func<TResult> func)
        => (TResult)(await Invoke(executer, func, []).ConfigureAwait(false))!;
    public static async Task<TResult> InvokeFuncAsync<TArg, TResult>(this IRemoteMethodExecuter executer, Func<TArg, TResult> func, TArg arg)
        => (TResult)(await Invoke(executer, func, [arg]).ConfigureAwait(false))!;
    public static async Task<TResult> InvokeFuncAsync<TArg1, TArg2, TResult>(this IRemoteMethodExecuter executer, Func<TArg1, TArg2, TResult> func, TArg1 arg1, TArg2 arg2)
        => (TResult)(await Invoke(executer, func, [arg1, arg2]).ConfigureAwait(false))!;
    public static Task InvokeActionAsync<TArg>(this IRemoteMethodExecuter executer, Action<TArg> action, TArg arg)
        => Invoke(executer, action, [arg]);

    private static Task<object?> Invoke(IRemoteMethodExecuter executer, Delegate method, object?[] args)
    {
        ArgumentNullException.ThrowIfNull(executer);
        ArgumentNullException.ThrowIfNull(method);
        // A delegate's Target becomes the instance. It is null for static methods; for a capturing
        // lambda it is the closure object, which must serialize to JSON.
        return executer.InvokeMethodAsync(method.Method, method.Target, args);
    }
}
