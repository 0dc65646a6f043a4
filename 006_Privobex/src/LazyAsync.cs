#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex;

/// <summary>
/// A value created once, either synchronously through <see cref="Value"/> or asynchronously through <see cref="ValueAsync"/>; whichever is asked first creates it.
/// </summary>
public sealed class LazyAsync<T>
{
    private readonly Func<T> create;
    private readonly Func<Task<T>> createAsync;
    private readonly Lock syncLock = new();
    private Task<T>? task;

    public LazyAsync(Func<T> create, Func<Task<T>> createAsync)
    {
        this.create = create ?? throw new ArgumentNullException(nameof(create));
        this.createAsync = createAsync ?? throw new ArgumentNullException(nameof(createAsync));
    }

    public T Value
    {
        get
        {
            Task<T>? t;
            // create runs under the lock, so it runs once even when readers race; if it throws,
            // nothing is stored and the next read retries.
            lock (this.syncLock)
            {
                t = this.task;
                if (t == null)
                {
                    var value = this.create();
                    this.task = Task.FromResult(value);
                    return value;
                }
            }

            // Blocks until a creation begun through ValueAsync finishes, and rethrows its
            // exception.
            return t.GetAwaiter().GetResult();
        }
    }

    public Task<T> ValueAsync
    {
        get
        {
            lock (this.syncLock)
                return this.task ??= this.createAsync();
        }
    }
}
