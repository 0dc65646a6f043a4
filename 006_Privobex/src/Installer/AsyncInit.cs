#nullable enable
using System;
using System.Threading.Tasks;

namespace Privobex.Installer;

/// <summary>
/// A value computed once in the background; pages bind to <see cref="Value"/>, which is default until the task completes.
/// </summary>
public sealed class AsyncInit<T>
{
    private readonly Lazy<Task<T>> task;

    public AsyncInit(Func<Task<T>> init) => this.task = new Lazy<Task<T>>(() => System.Threading.Tasks.Task.Run(init));

    public Task<T> Task => this.task.Value;
    public T? Value => this.Task.IsCompletedSuccessfully ? this.Task.Result : default;
}
