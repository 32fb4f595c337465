/*
 * Defines the stored state of an upload session and the exceptions that upload operations raise.
 * UploadSessionRecord holds the sizes, hashes, status strings, timestamps and origin of one
 * session. Several exception types carry the data a caller needs to respond: the bytes already
 * received for an offset mismatch, the chunk ceiling for an oversized chunk, and a code with
 * optional details for a disallowed state change.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Path = System.IO.Path;

namespace SyneVia.Core.Services;

/// <summary>Registro de una sesión de subida.</summary>
public sealed class UploadSessionRecord
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string TempName { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Bytes accepted so far; UploadOffsetException reports a value of this kind when a chunk
    /// arrives at a different offset.
    /// </summary>
    public long ReceivedBytes { get; set; }
    public string? Sha256Expected { get; set; }
    public string? Sha256Final { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// Policy and status are plain strings that default to rename and active, with no enum
    /// restricting their values.
    /// </summary>
    public string ConflictPolicy { get; set; } = "rename";
    public string Status { get; set; } = "active";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? CompletedPath { get; set; }
    public string? LastError { get; set; }
    public string? RemoteAddress { get; set; }
    public FileOrigin Origin { get; set; }
}

/// <summary>Sesión de subida inexistente.</summary>
public sealed class UploadNotFoundException : Exception
{
    public UploadNotFoundException() : base("La sesion de subida no existe.") { }
}

/// <summary>Sesión de subida caducada.</summary>
public sealed class UploadExpiredException : Exception
{
    public UploadExpiredException() : base("La sesion de subida expiro.") { }
}

/// <summary>Transición de estado no válida para la subida.</summary>
public sealed class UploadStateException : Exception
{
    /// <summary>
    /// Code names the rejected transition separately from the readable message; Details is optional
    /// and may be null.
    /// </summary>
    public string Code { get; }
    public object? Details { get; }

    public UploadStateException(string code, string message, object? details = null) : base(message)
    {
        Code = code;
        Details = details;
    }
}

/// <summary>El chunk se envió en un desplazamiento distinto al de lo ya recibido.</summary>
public sealed class UploadOffsetException : Exception
{
    /// <summary>
    /// Gives the received-byte count along with the mismatch, which is the offset a matching chunk
    /// would have to use.
    /// </summary>
    public long ReceivedBytes { get; }
    public UploadOffsetException(long receivedBytes) : base("El desplazamiento del chunk no coincide con los bytes recibidos.")
        => ReceivedBytes = receivedBytes;
}

/// <summary>El SHA-256 de la subida no coincide con el esperado.</summary>
public sealed class UploadHashMismatchException : Exception
{
    public UploadHashMismatchException(string message) : base(message) { }
}

/// <summary>Chunk más grande de lo permitido.</summary>
public sealed class ChunkTooLargeException : Exception
{
    public long MaxChunkBytes { get; }
    public ChunkTooLargeException(long maxChunkBytes) : base("El chunk supera el tamano maximo permitido.")
        => MaxChunkBytes = maxChunkBytes;
}
