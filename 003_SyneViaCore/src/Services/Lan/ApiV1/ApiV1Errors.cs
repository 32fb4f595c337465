/*
 * Turns API failures into one JSON error shape with shared headers. `ApiV1Exception` carries a
 * status, a machine code, a message, optional details and an optional retry delay. `MapStorage`
 * converts storage and system exceptions into that type, and `WriteExceptionAsync` writes them
 * out. The correlation id is resolved once per request and cached in the context items, so headers
 * and body carry the same id however often it is requested.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1Exception : Exception
{
    public ApiV1Exception(int statusCode, string code, string message,
        object? details = null, int? retryAfterSeconds = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        Details = details;
        RetryAfterSeconds = retryAfterSeconds;
    }

    public int StatusCode { get; }
    public string Code { get; }
    public object? Details { get; }
    public int? RetryAfterSeconds { get; }
}

internal static class ApiV1Errors
{
    private const string CorrelationItemKey = "iris.api.v1.correlation";

    /// <summary>
    /// Returns the cached id if there is one. Otherwise it accepts the client's `X-Correlation-Id`
    /// when valid, or makes a new GUID as 32 hex digits, and caches the result.
    /// </summary>
    public static string GetOrCreateCorrelationId(HttpContext context)
    {
        if (context.Items.TryGetValue(CorrelationItemKey, out var value) && value is string existing)
            return existing;

        var requested = context.Request.Headers[ApiV1Constants.CorrelationIdHeader].ToString();
        var correlationId = IsValidCorrelationId(requested) ? requested : Guid.NewGuid().ToString("N");
        context.Items[CorrelationItemKey] = correlationId;
        return correlationId;
    }

    public static void ApplyHeaders(HttpContext context, string correlationId)
    {
        context.Response.Headers[ApiV1Constants.CorrelationIdHeader] = correlationId;
        context.Response.Headers[ApiV1Constants.ApiVersionHeader] = ApiV1Constants.ResponseApiVersion;
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["Cache-Control"] = "no-store";
    }

    public static async Task WriteAsync(
        HttpContext context,
        int statusCode,
        string code,
        string message,
        object? details = null,
        int? retryAfterSeconds = null,
        string? allow = null)
    {
        // Once the response has started, status and headers can no longer change, so the error is
        // dropped silently.
        if (context.Response.HasStarted) return;

        var correlationId = GetOrCreateCorrelationId(context);
        // Clearing discards the status and headers set earlier, which is why the shared headers
        // are applied after this line and not before.
        context.Response.Clear();
        ApplyHeaders(context, correlationId);
        context.Response.StatusCode = statusCode;
        if (statusCode == StatusCodes.Status401Unauthorized)
            context.Response.Headers["WWW-Authenticate"] = "Bearer";
        if (!string.IsNullOrWhiteSpace(allow))
            context.Response.Headers["Allow"] = allow;
        // Written in the invariant culture; 42 becomes "42" in the header, and the same value also
        // goes into the envelope.
        if (retryAfterSeconds is not null)
            context.Response.Headers["Retry-After"] = retryAfterSeconds.Value.ToString(CultureInfo.InvariantCulture);

        var envelope = new ApiV1ErrorEnvelope(
            message,
            code,
            correlationId,
            details,
            retryAfterSeconds);

        await ApiV1Json.WriteJsonAsync(context, statusCode, envelope);
    }

    public static Task WriteExceptionAsync(HttpContext context, ApiV1Exception exception)
        => WriteAsync(
            context,
            exception.StatusCode,
            exception.Code,
            exception.Message,
            exception.Details,
            exception.RetryAfterSeconds);

    /// <summary>
    /// The first matching arm wins, so an `ApiV1Exception` passes through unchanged.
    /// `ArgumentException` subclasses also map to a 400 carrying their own message. The forbidden,
    /// not-found and catch-all cases use fixed messages, so the exception text is not sent.
    /// </summary>
    public static ApiV1Exception MapStorage(Exception exception) => exception switch
    {
        ApiV1Exception api => api,
        QuotaExceededException => new ApiV1Exception(StatusCodes.Status413PayloadTooLarge, "quota_exceeded", exception.Message),
        UploadSuspendedException => new ApiV1Exception(
            StatusCodes.Status423Locked, "uploads_suspended", exception.Message),
        StorageConflictException => new ApiV1Exception(StatusCodes.Status409Conflict, "name_conflict", exception.Message),
        UnauthorizedAccessException => new ApiV1Exception(
            StatusCodes.Status403Forbidden, "forbidden", "La ruta solicitada no esta permitida."),
        FileNotFoundException or DirectoryNotFoundException => new ApiV1Exception(
            StatusCodes.Status404NotFound, "not_found", "El archivo o la carpeta no existe."),
        ArgumentException => new ApiV1Exception(
            StatusCodes.Status400BadRequest, "validation_error", exception.Message),
        InvalidOperationException => new ApiV1Exception(
            StatusCodes.Status400BadRequest, "validation_error", exception.Message),
        _ => new ApiV1Exception(StatusCodes.Status500InternalServerError, "server_error",
            "Se produjo un error interno. Consulta la aplicacion de escritorio.")
    };

    /// <summary>
    /// Nothing is written when the client has already cancelled the request.
    /// </summary>
    public static Task WriteUnhandledAsync(HttpContext context)
        => context.RequestAborted.IsCancellationRequested
            ? Task.CompletedTask
            : WriteAsync(context, StatusCodes.Status500InternalServerError, "server_error",
                "Se produjo un error interno. Consulta la aplicacion de escritorio.");

    /// <summary>
    /// Accepts 1 to 64 ASCII letters or digits plus '-', '_', '.' and ':'. For example, "abc:123"
    /// passes, while "a b" fails on the space. A missing header gives an empty string and fails the
    /// length check.
    /// </summary>
    private static bool IsValidCorrelationId(string value)
    {
        if (value.Length is < 1 or > 64) return false;
        foreach (var ch in value)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not '-' and not '_' and not '.' and not ':')
                return false;
        }
        return true;
    }
}
