/*
 * Writes, reads and prunes rows of the SQLite activity table, which holds user actions and error
 * records. Every method opens its own connection from the shared Database and disposes it before
 * returning, so no state is kept between calls. LogException builds an error row and sends it
 * through Log; GetRecent and GetById read rows back joined to users for the username, and Trim
 * deletes all but the newest rows. Levels go through the same normalizer on write and on filter,
 * so stored and queried values share one fixed set.
 */
using Microsoft.Data.Sqlite;
using SyneVia.Core.Data;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public sealed class ActivityService
{
    private readonly Database _database;

    public ActivityService(Database database)
	{
		_database = database;
	}

	/// <summary>
	/// Inserts one row stamped with the current UTC time; each optional argument left null is
	/// stored as SQL NULL, and the user id is stored as text, the same form GetRecent and
	/// CountForUser bind when filtering by user.
	/// </summary>
	public void Log(
        Guid? userId,
        string action,
        string? details = null,
        string? remoteAddress = null,
        string level = "INFO",
        string? component = null,
        string? operation = null,
        string? correlationId = null,
        string? exceptionText = null,
        string? stackTrace = null)
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO activity(user_id, action, details, remote_address, created_at,
                     level, component, operation, exception, stack_trace, correlation_id)
VALUES ($userId, $action, $details, $remote, $createdAt,
        $level, $component, $operation, $exception, $stackTrace, $correlationId)";
        cmd.Parameters.AddWithValue("$userId", userId?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$action", action);
        cmd.Parameters.AddWithValue("$details", details ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$remote", remoteAddress ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.Fmt());
        // The level is reduced to INFO, WARNING, ERROR or CRITICAL; for example " error " becomes
        // ERROR while "warn" or "DEBUG" falls to INFO.
        cmd.Parameters.AddWithValue("$level", NormalizeLevel(level));
        cmd.Parameters.AddWithValue("$component", component ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$operation", operation ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$exception", exceptionText ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$stackTrace", stackTrace ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$correlationId", correlationId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Write an exception to the activity log with full diagnostic detail.
    /// Returns the correlation id (generated if not supplied) so the caller
    /// can embed it in user-visible responses.
    /// </summary>
    public string LogException(Exception exception, string component, string operation,
        Guid? userId = null, string? remoteAddress = null, string? correlationId = null,
        string? level = null)
    {
        // A blank or whitespace-only id is replaced by a fresh 32-digit hex Guid, so the caller
        // gets a non-empty id back even when nothing is logged.
        var corr = string.IsNullOrWhiteSpace(correlationId)
            ? Guid.NewGuid().ToString("N")
            : correlationId;

        // A null exception writes nothing but still returns the id.
        if (exception is null) return corr;

        // An explicit level wins; otherwise type patterns also match derived types, so a subclass
        // of UnauthorizedAccessException is logged as WARNING, and the result still passes through
        // NormalizeLevel inside Log.
        var resolvedLevel = level ?? exception switch
        {
            UnauthorizedAccessException => "WARNING",
            OutOfMemoryException => "CRITICAL",
            _ => "ERROR"
        };

        try
        {
            // The action is the component plus ".error", so component "uploads" gives
            // "uploads.error"; details get only the message, while the exception column gets the
            // full ToString text, inner exceptions included.
            Log(
                userId,
                action: $"{component}.error",
                details: exception.Message,
                remoteAddress: remoteAddress,
                level: resolvedLevel,
                component: component,
                operation: operation,
                correlationId: corr,
                exceptionText: exception.ToString(),
                stackTrace: exception.StackTrace);
        }
        catch
        {
            // Activity logging must never crash the caller.
        }

        return corr;
    }

	/// <summary>
	/// Every filter is optional: a null parameter makes its WHERE clause true, so with no filters
	/// this returns the rows with the highest ids, highest first.
	/// </summary>
	public List<ActivityEntry> GetRecent(int limit = 200, Guid? userId = null, string? level = null, string? search = null, string? component = null)
	{
		using var connection = _database.Open();
		using var cmd = connection.CreateCommand();
		// The LEFT JOIN keeps rows with no user or with a user id missing from users; their
		// username reads back as null.
		cmd.CommandText = @"SELECT a.id, a.user_id, u.username, a.action, a.details, a.remote_address, a.created_at,
       a.level, a.component, a.operation, a.exception, a.stack_trace, a.correlation_id
FROM activity a
LEFT JOIN users u ON u.id = a.user_id
WHERE ($userId IS NULL OR a.user_id = $userId)
  AND ($level IS NULL OR a.level = $level)
  AND ($component IS NULL OR a.component = $component)
  AND ($search IS NULL
       OR a.action LIKE $search
       OR a.details LIKE $search
       OR a.exception LIKE $search
       OR a.correlation_id LIKE $search
       OR u.username LIKE $search)
ORDER BY a.id DESC
LIMIT $limit";
		cmd.Parameters.AddWithValue("$userId", userId?.ToString() ?? (object)DBNull.Value);
		// Uses the same normalizer as writes, so an unknown filter such as "debug" becomes INFO
		// and returns INFO rows rather than none.
		cmd.Parameters.AddWithValue("$level", NormalizeLevelFilter(level) ?? (object)DBNull.Value);
		cmd.Parameters.AddWithValue("$component", NormalizeComponentFilter(component) ?? (object)DBNull.Value);
		// The trimmed text is wrapped in % for a contains match on action, details, exception
		// text, correlation id and username; blank text turns the search off.
		cmd.Parameters.AddWithValue("$search", string.IsNullOrWhiteSpace(search)
			? (object)DBNull.Value
			: "%" + search.Trim() + "%");
		// Asks for 1 to 2000 rows: 0 becomes 1 and 5000 becomes 2000.
		cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 2000));

		var entries = new List<ActivityEntry>();
		using var reader = cmd.ExecuteReader();
		while (reader.Read())
		{
			entries.Add(new ActivityEntry
			{
				Id = reader.GetInt64(0),
				UserId = Guid.TryParse(reader.GetNullableString("user_id"), out var uid) ? uid : null,
				Username = reader.GetNullableString("username"),
				Action = reader.GetString("action"),
				Details = reader.GetNullableString("details"),
				RemoteAddress = reader.GetNullableString("remote_address"),
				CreatedAt = reader.GetDateTimeOffset("created_at"),
				Level = reader.GetNullableString("level") ?? "INFO",
				Component = reader.GetNullableString("component"),
				Operation = reader.GetNullableString("operation"),
				Exception = reader.GetNullableString("exception"),
				StackTrace = reader.GetNullableString("stack_trace"),
				CorrelationId = reader.GetNullableString("correlation_id")
			});
		}
		return entries;
	}

	/// <summary>
	/// Matches the text form of the id that Log writes; the scalar comes back as a 64-bit integer
	/// and is narrowed to int.
	/// </summary>
	public int CountForUser(Guid userId)
	{
		using var connection = _database.Open();
		using var cmd = connection.CreateCommand();
		cmd.CommandText = "SELECT COUNT(*) FROM activity WHERE user_id = $userId";
		cmd.Parameters.AddWithValue("$userId", userId.ToString());
		return Convert.ToInt32(cmd.ExecuteScalar());
	}

    /// <summary>Fetch a single activity row (with full detail) by id.</summary>
    public ActivityEntry? GetById(long id)
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT a.id, a.user_id, u.username, a.action, a.details, a.remote_address, a.created_at,
       a.level, a.component, a.operation, a.exception, a.stack_trace, a.correlation_id
FROM activity a
LEFT JOIN users u ON u.id = a.user_id
WHERE a.id = $id
LIMIT 1";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new ActivityEntry
        {
            Id = reader.GetInt64(0),
            UserId = Guid.TryParse(reader.GetNullableString("user_id"), out var uid) ? uid : null,
            Username = reader.GetNullableString("username"),
            Action = reader.GetString("action"),
            Details = reader.GetNullableString("details"),
            RemoteAddress = reader.GetNullableString("remote_address"),
            CreatedAt = reader.GetDateTimeOffset("created_at"),
            Level = reader.GetNullableString("level") ?? "INFO",
            Component = reader.GetNullableString("component"),
            Operation = reader.GetNullableString("operation"),
            Exception = reader.GetNullableString("exception"),
            StackTrace = reader.GetNullableString("stack_trace"),
            CorrelationId = reader.GetNullableString("correlation_id")
        };
    }

    /// <summary>Trim the activity log to the last N entries.</summary>
    public void Trim(int keep = 20000)
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        // Keeps the keep rows with the highest ids, the order GetRecent treats as newest; keep 0
        // empties the table, and since a negative LIMIT means no limit in SQLite, a negative keep
        // deletes nothing.
        cmd.CommandText = @"DELETE FROM activity
WHERE id NOT IN (SELECT id FROM activity ORDER BY id DESC LIMIT $keep)";
        cmd.Parameters.AddWithValue("$keep", keep);
        cmd.ExecuteNonQuery();
    }

	private static string NormalizeLevel(string? level) => (level ?? string.Empty).Trim().ToUpperInvariant() switch
	{
		"WARNING" => "WARNING",
		"ERROR" => "ERROR",
		"CRITICAL" => "CRITICAL",
		_ => "INFO"
	};

	private static string? NormalizeLevelFilter(string? value)
		=> string.IsNullOrWhiteSpace(value) ? null : NormalizeLevel(value);

	/// <summary>
	/// A blank value means no component filter; otherwise only surrounding spaces are removed and
	/// the match stays exact.
	/// </summary>
	private static string? NormalizeComponentFilter(string? value)
		=> string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
