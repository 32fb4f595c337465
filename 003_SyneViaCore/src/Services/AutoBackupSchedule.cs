/*
 * Decides when the next automatic backup may run from the last success, the last failure and the
 * count of consecutive failures, and records each outcome on SettingsService. While failures are
 * counted, the next attempt is measured from the last failure with a delay that doubles each time;
 * otherwise it is measured from the last success. The SettingsService overloads read these values
 * and the interval in hours, then call the overloads that take plain values.
 */
namespace SyneVia.Core.Services;

/// <summary>
/// When automatic backups are due, and how a failed attempt is retried. These
/// helpers compute the retry cadence so a failed backup is retried quickly.
/// </summary>
public static class AutoBackupSchedule
{
	/// <summary>The first retry after a failure waits this long; each consecutive failure doubles the wait.</summary>
	public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(15);

	/// <summary>
	/// Wait before the next attempt given the number of consecutive failures.
	/// Never longer than the regular interval, so a long interval never pushes
	/// a retry further out than the interval itself.
	/// </summary>
	public static TimeSpan RetryDelay(int consecutiveFailures, TimeSpan interval)
	{
		// Zero or negative failures fall back to the regular interval.
		if (consecutiveFailures < 1) return interval;
		// Cap the exponent so a runaway failure count can't overflow the shift.
		var exponent = Math.Min(consecutiveFailures - 1, 16);
		// Failures 1, 2 and 3 give 15, 30 and 60 minutes; with a 24-hour interval the eighth
		// failure gives 32 hours and is cut to 24.
		var delay = TimeSpan.FromTicks(FirstRetryDelay.Ticks * (1L << exponent));
		return delay > interval ? interval : delay;
	}

	/// <summary>When the next attempt may run, or null when one is already due.</summary>
	public static DateTimeOffset? NextAttempt(DateTimeOffset? lastSuccess, DateTimeOffset? lastFailure, int consecutiveFailures, TimeSpan interval)
	{
		// A failure count with no failure time falls through to the success schedule; with neither
		// time set, null means an attempt is due now.
		if (consecutiveFailures > 0 && lastFailure.HasValue)
			return lastFailure.Value + RetryDelay(consecutiveFailures, interval);
		return lastSuccess.HasValue ? lastSuccess.Value + interval : null;
	}

	/// <summary>Whether a backup attempt is due right now.</summary>
	public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastSuccess, DateTimeOffset? lastFailure, int consecutiveFailures, TimeSpan interval)
	{
		var next = NextAttempt(lastSuccess, lastFailure, consecutiveFailures, interval);
		return next is null || now >= next.Value;
	}

	public static bool IsDue(SettingsService settings, DateTimeOffset now) => IsDue(
		now,
		settings.AutoBackupLastRun,
		settings.AutoBackupLastFailure,
		settings.AutoBackupFailureCount,
		TimeSpan.FromHours(settings.AutoBackupIntervalHours));

	public static DateTimeOffset? NextAttempt(SettingsService settings) => NextAttempt(
		settings.AutoBackupLastRun,
		settings.AutoBackupLastFailure,
		settings.AutoBackupFailureCount,
		TimeSpan.FromHours(settings.AutoBackupIntervalHours));

	/// <summary>Persist a successful attempt and clear failure state.</summary>
	public static void RecordSuccess(SettingsService settings, DateTimeOffset now)
	{
		settings.AutoBackupLastRun = now;
		settings.ClearAutoBackupFailures();
	}

	/// <summary>Persist a failed attempt; returns the updated consecutive-failure count.</summary>
	public static int RecordFailure(SettingsService settings, DateTimeOffset now, string error)
	{
		// Reads the stored count and writes back one more, so each call lengthens the run until
		// RecordSuccess clears it.
		var count = settings.AutoBackupFailureCount + 1;
		settings.AutoBackupFailureCount = count;
		settings.AutoBackupLastFailure = now;
		settings.AutoBackupLastError = error;
		return count;
	}
}
