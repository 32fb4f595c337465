/*
 * Request and reply bodies for the version 1 API: wrappers around one item, a trash id or a count,
 * an upload request with optional source details, a file origin, and titled lists of label and
 * value pairs. As sealed records, all of them compare by value over their members.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ItemResponse(ApiV1FileItem Item);

internal sealed record ApiV1TrashIdResponse(Guid TrashId);

internal sealed record ApiV1CountResponse(int Count);

internal sealed record ApiV1UploadCreateRequest
{
    /// <summary>
    /// The last three parameters default to null, so a request can be built from the first six
    /// values alone; Size is nullable and may be absent.
    /// </summary>
    public ApiV1UploadCreateRequest(
        string FileName,
        long? Size,
        string Sha256,
        string TargetPath,
        string ConflictPolicy,
        string ContentType,
        string? SourcePath = null,
        DateTimeOffset? SourceModifiedAt = null,
        string? SourceKind = null)
    {
        this.FileName = FileName;
        this.Size = Size;
        this.Sha256 = Sha256;
        this.TargetPath = TargetPath;
        this.ConflictPolicy = ConflictPolicy;
        this.ContentType = ContentType;
        this.SourcePath = SourcePath;
        this.SourceModifiedAt = SourceModifiedAt;
        this.SourceKind = SourceKind;
    }

    public string FileName { get; init; }
    public long? Size { get; init; }
    public string Sha256 { get; init; }
    public string TargetPath { get; init; }
    public string ConflictPolicy { get; init; }
    public string ContentType { get; init; }
    public string? SourcePath { get; init; }
    public DateTimeOffset? SourceModifiedAt { get; init; }
    public string? SourceKind { get; init; }

    /// <summary>
    /// Returns the nine values in constructor order, so positional deconstruction lines up with the
    /// constructor's parameters.
    /// </summary>
    public void Deconstruct(
        out string FileName,
        out long? Size,
        out string Sha256,
        out string TargetPath,
        out string ConflictPolicy,
        out string ContentType,
        out string? SourcePath,
        out DateTimeOffset? SourceModifiedAt,
        out string? SourceKind)
    {
        FileName = this.FileName;
        Size = this.Size;
        Sha256 = this.Sha256;
        TargetPath = this.TargetPath;
        ConflictPolicy = this.ConflictPolicy;
        ContentType = this.ContentType;
        SourcePath = this.SourcePath;
        SourceModifiedAt = this.SourceModifiedAt;
        SourceKind = this.SourceKind;
    }
}

/// <summary>
/// Every member is nullable; OriginalModifiedAt is a DateTime with no offset, unlike
/// SourceModifiedAt on the upload request.
/// </summary>
internal sealed record ApiV1FileOrigin(
    string? Source,
    string? Device,
    string? OriginalPath,
    DateTime? OriginalModifiedAt,
    string? DownloadUrl,
    string? ReferrerUrl,
    string? Address,
    string? App);

internal sealed record ApiV1DetailEntry(string Label, string Value);

/// <summary>
/// Record equality compares Entries by reference, so two sections whose entries are equal but held
/// in different list instances are not equal.
/// </summary>
internal sealed record ApiV1DetailSection(string Title, IReadOnlyList<ApiV1DetailEntry> Entries);
