/*
 * Enumerates why a database write check can fail and grades free disk space; None and Unknown are
 * the respective enum defaults.
 */
using SyneVia.Core.Configuration;

namespace SyneVia.Core.Services;

public enum DatabaseWriteFailure
{
    None,
    NotConfigured,
    DirectoryMissing,
    DirectoryNotWritable,
    DatabaseNotWritable,
    SidecarNotWritable,
    DriveUnavailable,
    LowDiskSpace,
    Unknown,
}

public enum DiskSpaceLevel
{
    Unknown,
    Ok,
    Low,
    Critical,
}
