#nullable enable
using System;
using System.Threading;

namespace Privobex;

/// <summary>
/// A value created on first use and created again after <see cref="Invalidate"/> or once it is older than the expiry.
/// </summary>
public sealed class LazyCached<T>
{
    private readonly Func<T> factory;
    private readonly TimeSpan? expiry;
    private readonly Lock syncLock = new();
    private Entry? entry;

    public LazyCached(Func<T> factory, TimeSpan? expiry = null)
    {
        this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        this.expiry = expiry;
    }

    public T Value
    {
        get
        {
            // Lock-free fast path; the check repeats under the lock so only one caller rebuilds a
            // missing or expired entry.
            var e = this.entry;
            if (e != null && !this.IsExpired(e))
                return e.Value;

            lock (this.syncLock)
            {
                e = this.entry;
                if (e == null || this.IsExpired(e))
                {
                    // If the factory throws, the previous entry stays as it was.
                    e = new Entry(this.factory(), Environment.TickCount64);
                    this.entry = e;
                }

                return e.Value;
            }
        }
    }

    public void Invalidate() => this.entry = null;

    /// <summary>
    /// TickCount64 ignores clock changes. Example: 5 s expiry, created at tick 1000, expired from
    /// tick 6000. Zero rebuilds on every read; no expiry never expires.
    /// </summary>
    private bool IsExpired(Entry e) => this.expiry.HasValue && Environment.TickCount64 - e.CreatedTicks >= (long)this.expiry.Value.TotalMilliseconds;

    private sealed record Entry(T Value, long CreatedTicks);
}
