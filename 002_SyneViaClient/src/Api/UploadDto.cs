/*
 * Carries chunked upload state: total size, bytes received, chunk limits, status and expiry, plus
 * the reply after each chunk.
 */
namespace SyneVia.Client.Api;

public sealed record UploadDto(
    Guid UploadId,
    string FileName,
    long Size,
    long ReceivedBytes,
    int ChunkSize,
    int MaxChunkBytes,
    string Status,
    DateTime ExpiresAt);

public sealed record ChunkResponse(
    Guid UploadId,
    long ReceivedBytes,
    long RemainingBytes);
