/*
 * Immutable positional records defining the JSON bodies of the v1 API: file details, upload
 * session snapshots and their list, chunk progress, the completion request and a shared error
 * envelope. They contain no logic, and their properties are init-only. The property: target places
 * each JsonPropertyName on the generated property, which fixes the camelCase wire name whatever
 * naming policy the serializer uses. The error envelope's Details and RetryAfterSeconds default to
 * null, so callers can omit them.
 */
using System.Text.Json.Serialization;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// This record has no JsonPropertyName attributes, so its JSON names follow the serializer's
/// configured naming policy. AddedAt, Latitude and Longitude are nullable and serialize as null
/// when they have no value.
/// </summary>
internal sealed record ApiV1FileDetailsResponse(
    ApiV1FileItem Item,
    DateTime? AddedAt,
    ApiV1FileOrigin Origin,
    IReadOnlyList<ApiV1DetailSection> Sections,
    double? Latitude,
    double? Longitude);

/// <summary>
/// Chunked-upload session snapshot.
/// </summary>
internal sealed record ApiV1UploadDto(
    [property: JsonPropertyName("uploadId")] Guid UploadId,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("receivedBytes")] long ReceivedBytes,
    [property: JsonPropertyName("chunkSize")] int ChunkSize,
    [property: JsonPropertyName("maxChunkBytes")] int MaxChunkBytes,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expiresAt")] DateTime ExpiresAt);

/// <summary>
/// Response envelope listing open upload sessions.
/// </summary>
internal sealed record ApiV1UploadListResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<ApiV1UploadDto> Items);

/// <summary>Response envelope reporting the progress of a chunked upload.</summary>
internal sealed record ApiV1ChunkResponse(
    [property: JsonPropertyName("uploadId")] Guid UploadId,
    [property: JsonPropertyName("receivedBytes")] long ReceivedBytes,
    [property: JsonPropertyName("remainingBytes")] long RemainingBytes);

/// <summary>Body for completing an upload. Sha256 is optional.</summary>
internal sealed record ApiV1UploadCompleteRequest(
    [property: JsonPropertyName("sha256")] string? Sha256);

/// <summary>Structured error envelope shared by all v1 endpoints.</summary>
internal sealed record ApiV1ErrorEnvelope(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("details")] object? Details = null,
    [property: JsonPropertyName("retryAfterSeconds")] int? RetryAfterSeconds = null);
