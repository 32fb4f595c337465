/*
 * Direction and lifecycle states of a transfer; Queued is the default status.
 */
namespace SyneVia.Core.Models;

public enum TransferKind
{
    Upload,
    Download,
}

public enum TransferStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
}
