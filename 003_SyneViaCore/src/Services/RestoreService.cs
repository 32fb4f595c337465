/*
 * Plain settable records that describe a restore in progress: one journal for the whole operation
 * and one entry per restored file. The journal holds the data and database locations, SHA-256 text
 * for the database copies, the current phase, an optional safety backup and the staging and
 * rollback directories. It lists its file entries in Files.
 */
using System;
using System.Collections.Generic;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public sealed class RestoreJournal
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// The default is a new GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string OperationId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A new journal is stamped with the current UTC time unless the property is set.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

    public string DataDirectory { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public string OriginalDatabaseSha256 { get; set; } = string.Empty;
    public string RestoredDatabaseSha256 { get; set; } = string.Empty;
    public string PreRestoreDatabasePath { get; set; } = string.Empty;
    public string PreRestoreDatabaseSha256 { get; set; } = string.Empty;

    public RestorePhase Phase { get; set; }
    public bool IncludesFiles { get; set; }
    public string? SafetyBackupPath { get; set; }
    public string? SafetyBackupSha256 { get; set; }
    public string StorageRoot { get; set; } = string.Empty;
    public string StagingDirectory { get; set; } = string.Empty;
    public string RollbackDirectory { get; set; } = string.Empty;
    public List<RestoreFileJournalEntry> Files { get; set; } = new();
}

public sealed class RestoreFileJournalEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string TempPath { get; set; } = string.Empty;
    public string ExpectedSha256 { get; set; } = string.Empty;
    /// <summary>
    /// RollbackPath and OriginalSha256 below are nullable and have no default.
    /// </summary>
    public bool Existed { get; set; }

    public string? RollbackPath { get; set; }
    public string? OriginalSha256 { get; set; }
    public long Size { get; set; }
}
