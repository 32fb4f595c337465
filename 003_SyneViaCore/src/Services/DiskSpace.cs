/*
 * Samples free and total space of the drive holding a path and grades it: under 1 GiB free is
 * critical, under 5 GiB or under a tenth of the drive is low. A drive that can't be read is unknown.
 */
namespace SyneVia.Core.Services;

public sealed record DiskSpaceStatus(DiskSpaceLevel Level, long FreeBytes, long TotalBytes)
{
    public static DiskSpaceStatus Unknown { get; } = new(DiskSpaceLevel.Unknown, 0, 0);
}

public static class DiskSpace
{
    private const long CriticalBytes = 1L * 1024 * 1024 * 1024;
    private const long LowBytes = 5L * 1024 * 1024 * 1024;

    public static DiskSpaceStatus Check(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return DiskSpaceStatus.Unknown;
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return DiskSpaceStatus.Unknown;
            var free = drive.AvailableFreeSpace;
            var total = drive.TotalSize;
            var level = free < CriticalBytes ? DiskSpaceLevel.Critical
                : free < LowBytes || (total > 0 && free < total / 10) ? DiskSpaceLevel.Low
                : DiskSpaceLevel.Ok;
            return new DiskSpaceStatus(level, free, total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return DiskSpaceStatus.Unknown;
        }
    }

    /// <summary>Lowercase wire value: "ok", "low", "critical" or "unknown".</summary>
    public static string ToApiValue(DiskSpaceLevel level) => level switch
    {
        DiskSpaceLevel.Ok => "ok",
        DiskSpaceLevel.Low => "low",
        DiskSpaceLevel.Critical => "critical",
        _ => "unknown"
    };
}
