/*
 * Progress of a long copy (storage migration, backup or restore): bytes done out of the total, the
 * item being processed and the average speed in bytes per second.
 */
namespace SyneVia.Core.Models;

public sealed class ProgressReport
{
    public long BytesTransferred { get; init; }
    public long TotalBytes { get; init; }
    public string? CurrentItem { get; init; }
    public double BytesPerSecond { get; init; }
}
