/*
 * Holds two plain result objects: what inspecting a backup bundle found, and how a restore ended,
 * including references to copies of the live state taken beforehand and whether a restart or
 * recovery is still needed.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SyneVia.Core.Services;

/// <summary>
/// Result of inspecting a backup bundle.
/// </summary>
public sealed class BackupVerification
{
	/// <summary>Every entry and payload is fully readable.</summary>
	public bool IsValid { get; set; }

	public DateTimeOffset? CreatedAt { get; set; }
	public bool IncludesFiles { get; set; }
	public int FileCount { get; set; }
	public long TotalBytes { get; set; }
	public string? Sha256 { get; set; }
	/// <summary>
	/// Starts empty rather than null, so errors can be appended directly and an empty list means
	/// none were recorded.
	/// </summary>
	public List<string> Errors { get; set; } = new();
}

/// <summary>Outcome of a restore that touches real user data.</summary>
public sealed class RestoreResult
{
	public bool Success { get; set; }
	public bool Cancelled { get; set; }
	public string? Error { get; set; }

	/// <summary>True when stored files were replaced, not just the database.</summary>
	public bool FilesRestored { get; set; }

	/// <summary>Copy of the live database taken immediately before the swap, if any.</summary>
	public string? PreRestoreDatabaseBackup { get; set; }

	/// <summary>
	/// Full backup of the live state taken before replacing files, if any.
	/// </summary>
	public string? PreRestoreFullBackup { get; set; }
	public string? PreRestoreFullBackupSha256 { get; set; }

	public bool RequiresRestart { get; set; }

	/// <summary>True when something went wrong after the restore began.</summary>
	public bool RequiresRecovery { get; set; }
}
