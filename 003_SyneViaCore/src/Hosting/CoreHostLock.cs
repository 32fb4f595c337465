/*
 * Machine-wide single-instance lock for the Core: an exclusively opened lock file under
 * ProgramData\SYNEVIA (or the temp folder when that is not writable). Another process holding it
 * makes TryAcquire wait, retrying until the timeout; the file stays open until Dispose.
 */
namespace SyneVia.Core.Hosting;

public sealed class CoreHostLock : IDisposable
{
    private const string LockFileName = "core.lock";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(250);
    private FileStream? _stream;

    private CoreHostLock(FileStream stream) => _stream = stream;

    /// <summary>Null when another process still holds the lock after <paramref name="timeout"/>.</summary>
    public static CoreHostLock? TryAcquire(TimeSpan timeout)
    {
        var path = ResolveLockPath();
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
                // The holder's process id helps diagnose a stuck lock; it is informational only.
                stream.SetLength(0);
                var id = System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString());
                stream.Write(id, 0, id.Length);
                stream.Flush();
                return new CoreHostLock(stream);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(RetryDelay);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    private static string ResolveLockPath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(programData))
        {
            var directory = Path.Combine(programData, "SYNEVIA");
            var path = Path.Combine(directory, LockFileName);
            try
            {
                Directory.CreateDirectory(directory);
                // Probes write access once; a read-only ProgramData falls back to the temp folder.
                using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { }
                return path;
            }
            catch (UnauthorizedAccessException) { }
            // A sharing violation means another process holds this very file: it is the lock.
            catch (IOException) when (File.Exists(path)) { return path; }
            catch (IOException) { }
        }
        return Path.Combine(Path.GetTempPath(), "SYNEVIA-" + LockFileName);
    }

    public void Dispose()
    {
        var stream = Interlocked.Exchange(ref _stream, null);
        stream?.Dispose();
    }
}
