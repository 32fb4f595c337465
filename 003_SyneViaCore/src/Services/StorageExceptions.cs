/*
 * Storage failures that the web layers turn into specific statuses: a full quota (413), uploads
 * suspended by an administrator (423) and a name already taken at the target (409).
 */
namespace SyneVia.Core.Services;

public sealed class QuotaExceededException : Exception
{
    public QuotaExceededException(string message) : base(message) { }
}

public sealed class UploadSuspendedException : Exception
{
    public UploadSuspendedException(string message) : base(message) { }
}

public sealed class StorageConflictException : Exception
{
    public StorageConflictException(string message) : base(message) { }
}
