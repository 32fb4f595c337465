/*
 * Process-wide sleep/wake state of Valneno. Hold and Release count background work that keeps it
 * awake, Touch records activity, WakeAsync checks that the brain answers before marking it awake
 * and SleepAsync puts it to sleep unless work still holds it.
 */
namespace SyneVia.Core.Services.Valneno;

public static class ValnenoPower
{
    private static int _holds;
    private static long _lastTouch = DateTime.UtcNow.Ticks;

    public static bool Awake { get; internal set; }
    public static DateTime LastActivity => new(Interlocked.Read(ref _lastTouch), DateTimeKind.Utc);

    public static void Hold() { Interlocked.Increment(ref _holds); Awake = true; Touch(); }
    public static void Release() { if (Interlocked.Decrement(ref _holds) < 0) Interlocked.Exchange(ref _holds, 0); }
    public static void Touch() => Interlocked.Exchange(ref _lastTouch, DateTime.UtcNow.Ticks);

    /// <summary>Checks the chosen brain; throws with its problem text when it cannot answer.</summary>
    public static async Task WakeAsync(ValnenoBrainSettings settings, CancellationToken cancellationToken)
    {
        var problem = await ValnenoService.CreateBrain(settings).CheckAsync(cancellationToken).ConfigureAwait(false);
        // A cancelled check reads as an unreachable brain, so a cancelled token ends as a cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.IsNullOrEmpty(problem)) throw new InvalidOperationException(problem);
        Awake = true;
        Touch();
    }

    public static Task SleepAsync()
    {
        if (Volatile.Read(ref _holds) == 0) Awake = false;
        return Task.CompletedTask;
    }
}
