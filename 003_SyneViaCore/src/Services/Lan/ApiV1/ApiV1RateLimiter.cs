/*
 * Counts requests per key in fixed time windows measured with Stopwatch timestamps. TryAcquire
 * gets or creates the key's entry and locks it. It resets the count once the window has passed,
 * then either admits the request or refuses it with a wait time. Every 256th call also sweeps out
 * entries whose window started more than two windows ago, using the window passed to that call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1RateLimiter
{
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private int _requests;

    public bool TryAcquire(string key, int limit, TimeSpan window, out int retryAfterSeconds)
    {
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
        if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));

        var now = Stopwatch.GetTimestamp();
        // The shared counter only decides when a sweep runs. Cleanup is costly, so it is not run
        // on every request.
        if (Interlocked.Increment(ref _requests) % 256 == 0) Cleanup(now, window);
        var entry = _entries.GetOrAdd(key, _ => new Entry(now));
        lock (entry)
        {
            var elapsed = (now - entry.WindowStart) / (double)Stopwatch.Frequency;
            // Once a full window has passed since WindowStart, a new window starts now and the
            // count is reset.
            if (elapsed >= window.TotalSeconds)
            {
                entry.WindowStart = now;
                entry.Count = 0;
                elapsed = 0;
            }

            if (entry.Count >= limit)
            {
                // This is the time left in the window, rounded up and at least 1. For a 60 s
                // window with 20 s elapsed it gives 40. With 59.2 s elapsed, ceil(0.8) gives 1.
                retryAfterSeconds = Math.Max(1, (int)Math.Ceiling(window.TotalSeconds - elapsed));
                return false;
            }

            entry.Count++;
            retryAfterSeconds = 0;
            return true;
        }
    }

    private void Cleanup(long now, TimeSpan window)
    {
        // Twice the window means an entry is dropped only after it has been idle through at least
        // one whole window.
        var staleAfter = window.TotalSeconds * 2;
        foreach (var item in _entries)
        {
            if (_entries.TryGetValue(item.Key, out var entry))
            {
                // The entry's lock is taken so that it is not removed while TryAcquire is updating
                // its window under the same lock.
                lock (entry)
                {
                    if ((now - entry.WindowStart) / (double)Stopwatch.Frequency > staleAfter)
                        _entries.TryRemove(item.Key, out _);
                }
            }
        }
    }

    private sealed class Entry(long windowStart)
    {
        public long WindowStart { get; set; } = windowStart;
        public int Count { get; set; }
    }
}
