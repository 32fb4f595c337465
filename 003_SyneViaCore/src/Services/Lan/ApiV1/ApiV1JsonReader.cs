/*
 * JSON in and out for the version 1 API. BufferBodyAsync keeps a JSON request body (at most
 * MaxJsonBodyBytes) under "iris.api.v1.body" so that handlers read it synchronously and the
 * idempotency hash sees the same bytes; WriteJsonAsync writes a reply in the web (camelCase) form
 * and hands it to ApiV1Idempotency for replay.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal static class ApiV1Json
{
    private const string BodyItemKey = "iris.api.v1.body";
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { MaxDepth = ApiV1Constants.MaxJsonDepth };

    public static bool HasBody(HttpContext context)
        => (context.Request.ContentLength ?? 0) > 0 || context.Request.Headers.TransferEncoding.Count > 0;

    public static async Task BufferBodyAsync(HttpContext context)
    {
        if (!HasBody(context) || context.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true) return;
        if (context.Request.ContentLength > ApiV1Constants.MaxJsonBodyBytes) throw TooLarge();
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > ApiV1Constants.MaxJsonBodyBytes) throw TooLarge();
            buffer.Write(chunk, 0, read);
        }
        context.Items[BodyItemKey] = buffer.ToArray();
    }

    public static T ReadJson<T>(HttpContext context)
        => ReadOptionalJson<T>(context) ?? throw new ApiV1Exception(400, "validation_error", "Falta el cuerpo JSON de la solicitud.");

    public static T? ReadOptionalJson<T>(HttpContext context)
    {
        if (!context.Items.TryGetValue(BodyItemKey, out var value) || value is not byte[] body || body.Length == 0)
        {
            if (HasBody(context))
                throw new ApiV1Exception(415, "unsupported_media_type", "El cuerpo debe ser JSON (application/json).");
            return default;
        }
        try { return JsonSerializer.Deserialize<T>(body, Options); }
        catch (JsonException) { throw new ApiV1Exception(400, "invalid_json", "El cuerpo no es un JSON valido."); }
    }

    public static async Task WriteJsonAsync(HttpContext context, int statusCode, object? value)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        ApiV1Errors.ApplyHeaders(context, ApiV1Errors.GetOrCreateCorrelationId(context));
        // The bytes are handed to ApiV1Idempotency, which stores them when the request carries a key.
        var body = JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object), Options);
        ApiV1Idempotency.Capture(context, statusCode, body);
        await context.Response.Body.WriteAsync(body, context.RequestAborted).ConfigureAwait(false);
    }

    private static ApiV1Exception TooLarge()
        => new(413, "payload_too_large", "El cuerpo JSON supera el limite de 1 MB.");
}
