/*
 * Lets clients retry write requests without repeating their effect. TryReplayAsync runs before the
 * handler and either writes back a stored status and body, throws when a key is reused with
 * different content, or leaves a Pending marker in HttpContext.Items. The handler then calls
 * Capture or CaptureEmpty, which reads that marker, inserts the response into the api_idempotency
 * table and removes the marker. Rows are matched on user, uppercase method, path and key.
 */
using System.Security.Cryptography;
using SyneVia.Core.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// Replay de respuestas para mutaciones con `Idempotency-Key`. La clave es por
/// usuario + metodo + ruta + hash del cuerpo: mismo identificador sobre el mismo
/// contenido devuelve el estado Y body originalmente cacheados. La misma clave
/// con cuerpo distinto es un conflicto (la app debe generar una nueva).
/// </summary>
internal static class ApiV1Idempotency
{
    /// <summary>
    /// Added to the current time to set expires_at; Capture deletes rows whose expires_at is
    /// earlier than now.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// HttpContext.Items slot that carries the Pending record from TryReplayAsync to Capture or
    /// CaptureEmpty within one request.
    /// </summary>
    private const string PendingItemKey = "iris.api.v1.idempotency";

    /// <summary>
    /// A true result means the response is already written from a stored row and the handler must
    /// not run; false means either no key was sent or the request is new and now carries a marker.
    /// </summary>
    public static async Task<bool> TryReplayAsync(HttpContext context, Database database, Guid userId)
    {
        var key = context.Request.Headers["Idempotency-Key"].ToString().Trim();
        // A missing or blank header opts out: no lookup and no marker, so nothing is stored
        // afterwards.
        if (key.Length == 0) return false;
        // For example "order-42:retry" passes, while a 129-character key or one containing a space
        // yields a 400.
        if (key.Length > 128 || key.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or ':')))
            throw new ApiV1Exception(400, "validation_error",
                "Idempotency-Key no es valido.",
                new[] { "Usa entre 1 y 128 caracteres alfanumericos, '.', '_', ':' o '-'." });

        var method = context.Request.Method.ToUpperInvariant();
        var path = context.Request.Path.Value ?? string.Empty;
        var requestHash = ComputeRequestHash(context, method, path);

        using var connection = database.Open();
        using (var select = connection.CreateCommand())
        {
            select.CommandText = """
                SELECT request_hash, status_code, response_body
                FROM api_idempotency
                WHERE user_id = $userId AND method = $method AND path = $path AND idempotency_key = $key
                LIMIT 1
                """;
            select.Parameters.AddWithValue("$userId", userId.ToString());
            select.Parameters.AddWithValue("$method", method);
            select.Parameters.AddWithValue("$path", path);
            select.Parameters.AddWithValue("$key", key);
            using var reader = select.ExecuteReader();
            if (reader.Read())
            {
                // Same key, user, method and path but a different hash means the query or body
                // changed, so the stored answer cannot stand in for this request.
                if (!string.Equals(reader.GetString(0), requestHash, StringComparison.Ordinal))
                    throw new ApiV1Exception(409, "idempotency_conflict",
                        "La Idempotency-Key ya se uso con un cuerpo distinto.");
                var status = reader.GetInt32(1);
                var cachedBody = reader.GetFieldValue<byte[]>(2);
                reader.Close();
                context.Response.StatusCode = status;
                // An empty stored body, as CaptureEmpty writes, replays only the status code, with
                // no content type or length set.
                if (cachedBody.Length > 0)
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength = cachedBody.Length;
                    await context.Response.Body.WriteAsync(cachedBody, context.RequestAborted).ConfigureAwait(false);
                }
                return true;
            }
        }

        // Marcador: Capture / CaptureEmpty persisten la respuesta real.
        context.Items[PendingItemKey] = new Pending(database, userId, method, path, key, requestHash);
        return false;
    }

    /// <summary>
    /// Error responses are not stored, so a failed request can be sent again with the same key and
    /// run again. Without a marker, for example when no header was sent, this does nothing.
    /// </summary>
    public static void Capture(HttpContext context, int statusCode, byte[] body)
    {
        if (statusCode is < 200 or > 299 or 204) return;
        if (!context.Items.TryGetValue(PendingItemKey, out var value) || value is not Pending pending)
            return;
        var now = DateTimeOffset.UtcNow;
        using var connection = pending.Database.Open();
        // Expired rows are removed only here; TryReplayAsync does not compare expires_at, so an
        // expired row can still be replayed until a later Capture deletes it.
        using (var purge = connection.CreateCommand())
        {
            purge.CommandText = "DELETE FROM api_idempotency WHERE expires_at < $now";
            purge.Parameters.AddWithValue("$now", now.Fmt());
            purge.ExecuteNonQuery();
        }
        using var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO api_idempotency(id, user_id, method, path, idempotency_key, request_hash,
                            status_code, response_body, created_at, expires_at)
            VALUES ($id, $userId, $method, $path, $key, $requestHash, $status, $body, $createdAt, $expires)
            ON CONFLICT(user_id, method, path, idempotency_key) DO NOTHING
            """;
        insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        insert.Parameters.AddWithValue("$userId", pending.UserId.ToString());
        insert.Parameters.AddWithValue("$method", pending.Method);
        insert.Parameters.AddWithValue("$path", pending.Path);
        insert.Parameters.AddWithValue("$key", pending.Key);
        insert.Parameters.AddWithValue("$requestHash", pending.RequestHash);
        insert.Parameters.AddWithValue("$status", statusCode);
        insert.Parameters.AddWithValue("$body", body);
        insert.Parameters.AddWithValue("$createdAt", now.Fmt());
        insert.Parameters.AddWithValue("$expires", now.Add(Lifetime).Fmt());
        insert.ExecuteNonQuery();
        // Removing the marker makes any later capture call in the same request a no-op.
        context.Items.Remove(PendingItemKey);
    }

    /// <summary>
    /// Stores any 2xx status, 204 included, with an empty body that replays as status only; unlike
    /// Capture it does not purge expired rows.
    /// </summary>
    public static void CaptureEmpty(HttpContext context, int statusCode)
    {
        if (statusCode is < 200 or > 299) return;
        if (!context.Items.TryGetValue(PendingItemKey, out var value) || value is not Pending pending)
            return;
        var now = DateTimeOffset.UtcNow;
        using var connection = pending.Database.Open();
        using var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO api_idempotency(id, user_id, method, path, idempotency_key, request_hash,
                            status_code, response_body, created_at, expires_at)
            VALUES ($id, $userId, $method, $path, $key, $requestHash, $status, $body, $createdAt, $expires)
            ON CONFLICT(user_id, method, path, idempotency_key) DO NOTHING
            """;
        insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        insert.Parameters.AddWithValue("$userId", pending.UserId.ToString());
        insert.Parameters.AddWithValue("$method", pending.Method);
        insert.Parameters.AddWithValue("$path", pending.Path);
        insert.Parameters.AddWithValue("$key", pending.Key);
        insert.Parameters.AddWithValue("$requestHash", pending.RequestHash);
        insert.Parameters.AddWithValue("$status", statusCode);
        insert.Parameters.AddWithValue("$body", Array.Empty<byte>());
        insert.Parameters.AddWithValue("$createdAt", now.Fmt());
        insert.Parameters.AddWithValue("$expires", now.Add(Lifetime).Fmt());
        insert.ExecuteNonQuery();
        context.Items.Remove(PendingItemKey);
    }

    private sealed record Pending(
        Database Database,
        Guid UserId,
        string Method,
        string Path,
        string Key,
        string RequestHash);

    /// <summary>
    /// Hashes method, a zero byte, path, a zero byte, the query string, then the body bytes if a
    /// byte array is stored under "iris.api.v1.body"; for POST /files?x=1 the input starts
    /// "POST\0/files\0?x=1". The result is 64 lowercase hex characters, compared ordinally with
    /// stored rows.
    /// </summary>
    private static string ComputeRequestHash(HttpContext context, string method, string path)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        incremental.AppendData(System.Text.Encoding.UTF8.GetBytes(method));
        incremental.AppendData([0]);
        incremental.AppendData(System.Text.Encoding.UTF8.GetBytes(path));
        incremental.AppendData([0]);
        incremental.AppendData(System.Text.Encoding.UTF8.GetBytes(context.Request.QueryString.Value ?? string.Empty));
        if (context.Items.TryGetValue("iris.api.v1.body", out var bodyValue) && bodyValue is byte[] body)
            incremental.AppendData(body);
        return Convert.ToHexString(incremental.GetHashAndReset()).ToLowerInvariant();
    }
}
