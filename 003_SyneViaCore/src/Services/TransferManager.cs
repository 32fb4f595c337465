/*
 * Runs file uploads and downloads as background jobs, each tracked by a TransferJob that raises
 * change notifications for progress, speed and status. Enqueueing stores the job, raises
 * JobUpdated and starts RunAsync on the thread pool. RunAsync waits in AcquireSlotAsync until the
 * user's running count is below the effective limit, performs the transfer, sets the final status
 * and then releases the slot. Jobs that have to wait park on TaskCompletionSource objects, and
 * ReleaseSlot, LimitsChanged and Dispose wake all of them at once, after which each job checks the
 * limit again. The job table, the running counts and the waiter list share one lock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public sealed class TransferJob : INotifyPropertyChanged
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public TransferKind Kind { get; init; }
    public Guid UserId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string TargetFolder { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string DestinationPath { get; init; } = string.Empty;
    public long TotalBytes { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Cancelled by Cancel, CancelAll and Dispose; its token is passed to the slot wait, the upload
    /// call and every download read and write.
    /// </summary>
    internal CancellationTokenSource Cancellation { get; } = new();
    /// <summary>
    /// Started only when the job leaves the queue, so time spent waiting for a slot is left out of
    /// the speed computed in UpdateProgress.
    /// </summary>
    internal Stopwatch Clock { get; } = new();
    /// <summary>
    /// Bytes already on disk when a download resumes; left out of the speed in UpdateProgress.
    /// </summary>
    internal long ResumedFrom { get; set; }

    private long _transferred;
    /// <summary>
    /// Percent is derived from Transferred, so both notifications are raised together.
    /// </summary>
    public long Transferred { get => _transferred; set { if (_transferred != value) { _transferred = value; OnPropertyChanged(nameof(Transferred)); OnPropertyChanged(nameof(Percent)); } } }

    private double _bytesPerSecond;
    /// <summary>
    /// Changes of 0.1 byte per second or less are dropped to avoid a notification for every tiny
    /// variation.
    /// </summary>
    public double BytesPerSecond { get => _bytesPerSecond; set { if (Math.Abs(_bytesPerSecond - value) > 0.1) { _bytesPerSecond = value; OnPropertyChanged(nameof(BytesPerSecond)); } } }

    private TransferStatus _status;
    public TransferStatus Status { get => _status; set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusLabel)); } } }

    private string? _error;
    public string? Error { get => _error; set { if (_error != value) { _error = value; OnPropertyChanged(nameof(Error)); } } }

    /// <summary>
    /// Capped at 100, and 0 when TotalBytes is 0; for 250 of 1000 bytes this gives 25.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, Transferred * 100.0 / TotalBytes) : 0;
    public string StatusLabel => Status switch
    {
        TransferStatus.Queued => "En cola",
        TransferStatus.Running => "En curso",
        TransferStatus.Completed => "Completada",
        TransferStatus.Failed => "Error",
        TransferStatus.Cancelled => "Cancelada",
        _ => Status.ToString()
    };
    public string KindLabel => Kind == TransferKind.Upload ? "Subida" : "Descarga";

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Gestiona transferencias (subidas y descargas) con progreso y cancelación.
/// </summary>
public sealed class TransferManager : IDisposable
{
    private readonly FileService _files;
    private readonly SettingsService _settings;
    private readonly TransferLimitService? _limits;

    public TransferManager(FileService files, SettingsService settings, TransferLimitService? limits = null)
    {
        _files = files;
        _settings = settings;
        _limits = limits;
    }

    private bool _disposed;
    private readonly Dictionary<Guid, TransferJob> _jobs = new();
    private readonly object _gate = new();
    /// <summary>
    /// Slots in use per user; raised only in AcquireSlotAsync and lowered in ReleaseSlot, with zero
    /// counts removed.
    /// </summary>
    private readonly Dictionary<Guid, int> _running = new();
    /// <summary>
    /// Jobs waiting for a slot; an entry leaves this list through WakeWaiters or through its own
    /// waiter's finally block.
    /// </summary>
    private readonly List<TaskCompletionSource> _waiters = new();

    /// <summary>
    /// Límite de lo que este usuario puede mover a la vez: el más estricto de su preferencia
    /// y el que fija la cuenta.
    /// </summary>
    public int EffectiveLimit(Guid userId)
        => TransferLimitService.Effective(_settings.UploadConcurrency, _limits?.GetLimit(userId) ?? 0);

    /// <summary>Se invoca cuando el administrador cambia un límite: que nadie espere por un hueco que ya no existe.</summary>
    public void LimitsChanged() => WakeWaiters();

    /// <summary>Espera hasta que el usuario tenga un hueco en su tope de transferencias simultáneas.</summary>
    private async Task AcquireSlotAsync(TransferJob job)
    {
        while (true)
        {
            TaskCompletionSource waiter;
            lock (_gate)
            {
                // The limit is read again on every attempt, so a new admin limit or client
                // preference also applies to jobs that are already waiting.
                var limit = EffectiveLimit(job.UserId);
                _running.TryGetValue(job.UserId, out var current);
                // Example: limit 2 with 1 running grants the slot and stores 2; with 2 running the
                // job parks; a limit of 0 never parks.
                if (limit <= 0 || current < limit)
                {
                    _running[job.UserId] = current + 1;
                    return;
                }
                // RunContinuationsAsynchronously keeps TrySetResult in WakeWaiters from running
                // the woken job's continuation on the signalling thread.
                waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiters.Add(waiter);
            }

            try
            {
                // Cancelling the job ends this wait with OperationCanceledException, and RunAsync
                // turns that into Cancelled without releasing a slot that was never taken.
                await waiter.Task.WaitAsync(job.Cancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                // Removing the entry here covers the cancelled case, where WakeWaiters has not
                // already cleared it.
                lock (_gate) _waiters.Remove(waiter);
            }
            // Al despertar se reintenta desde cero: varios pueden haber estado esperando.
        }
    }

    private void ReleaseSlot(Guid userId)
    {
        lock (_gate)
        {
            if (_running.TryGetValue(userId, out var current))
            {
                if (current <= 1) _running.Remove(userId);
                else _running[userId] = current - 1;
            }
        }
        WakeWaiters();
    }

    private void WakeWaiters()
    {
        List<TaskCompletionSource> pending;
        lock (_gate)
        {
            // The list is copied and cleared under the lock and then every waiter is signalled;
            // each retries, and only those still under the limit go ahead.
            pending = _waiters.ToList();
            _waiters.Clear();
        }
        foreach (var waiter in pending) waiter.TrySetResult();
    }

    public event EventHandler<TransferJob>? JobUpdated;

    public IReadOnlyList<TransferJob> Jobs
    {
        // Returns a snapshot ordered newest first, so callers can enumerate it while jobs are
        // being added or removed.
        get { lock (_gate) return _jobs.Values.OrderByDescending(j => j.CreatedAt).ToList(); }
    }

    public TransferJob EnqueueUpload(Guid userId, string sourceFile, string targetFolder)
    {
        if (!File.Exists(sourceFile)) throw new FileNotFoundException("No se encontro el archivo para subir.", sourceFile);
        // TotalBytes is the file size at enqueue time and does not follow later changes to the
        // file.
        var job = new TransferJob
        {
            Kind = TransferKind.Upload,
            UserId = userId,
            FileName = Path.GetFileName(sourceFile),
            SourcePath = sourceFile,
            TargetFolder = targetFolder,
            TotalBytes = new FileInfo(sourceFile).Length,
            Status = TransferStatus.Queued
        };
        AddAndStart(job);
        return job;
    }

    public TransferJob EnqueueDownload(Guid userId, string relativePath, string destinationFile)
    {
        // The relative path is resolved through FileService first, and the size is read from the
        // resolved file.
        var source = _files.ResolveReadPath(userId, relativePath);
        var job = new TransferJob
        {
            Kind = TransferKind.Download,
            UserId = userId,
            FileName = Path.GetFileName(destinationFile),
            SourcePath = source,
            RelativePath = relativePath,
            DestinationPath = destinationFile,
            TotalBytes = new FileInfo(source).Length,
            Status = TransferStatus.Queued
        };
        AddAndStart(job);
        return job;
    }

    private void AddAndStart(TransferJob job)
    {
        lock (_gate) _jobs[job.Id] = job;
        Notify(job);
        // The task is not awaited; RunAsync reports its outcome through the job's status and
        // JobUpdated.
        _ = Task.Run(() => RunAsync(job));
    }

    private async Task RunAsync(TransferJob job)
    {
        try
        {
            await AcquireSlotAsync(job).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled while still queued: no slot was taken, so returning here skips
            // ReleaseSlot.
            Complete(job, TransferStatus.Cancelled);
            return;
        }

        try
        {
            job.Status = TransferStatus.Running;
            job.Clock.Start();
            Notify(job);

            if (job.Kind == TransferKind.Upload)
            {
                var progressGate = new object();
                var finished = false;
                var progress = new Progress<long>(bytes =>
                {
                    lock (progressGate)
                    {
                        if (finished) return;
                        UpdateProgress(job, bytes);
                    }
                });
                await _files.UploadAsync(job.UserId, job.SourcePath, job.TargetFolder, progress, job.Cancellation.Token).ConfigureAwait(false);
                lock (progressGate) finished = true;
            }
            else
            {
                await DownloadAsync(job).ConfigureAwait(false);
            }

            // Sets the count to 100 percent on success, whatever the last reported progress value
            // was.
            job.Transferred = job.TotalBytes;
            Complete(job, TransferStatus.Completed);
        }
        catch (OperationCanceledException)
        {
            Complete(job, TransferStatus.Cancelled);
        }
        catch (Exception exc)
        {
            job.Error = exc.Message;
            Complete(job, TransferStatus.Failed);
        }
        finally
        {
            job.Clock.Stop();
            // Runs after success, failure or cancellation once the final status is set, freeing
            // the slot and waking the other waiting jobs.
            ReleaseSlot(job.UserId);
        }
    }

    private async Task DownloadAsync(TransferJob job)
    {
        // Bytes go to a side file that is renamed only after a full copy, so an interrupted
        // download leaves the part file behind for a later run to resume.
        var partPath = job.DestinationPath + ".irispart";
        var directory = Path.GetDirectoryName(job.DestinationPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        long startOffset = 0;
        if (File.Exists(partPath))
        {
            startOffset = new FileInfo(partPath).Length;
            // A part file longer than the source cannot be a prefix of it, so it is deleted and
            // the copy restarts at 0; with 4 MiB already written of a 10 MiB file, the copy
            // resumes at byte 4,194,304.
            if (startOffset > job.TotalBytes)
            {
                File.Delete(partPath);
                startOffset = 0;
            }
        }
        job.Transferred = startOffset;
        job.ResumedFrom = startOffset;

        await using (var source = new FileStream(job.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        await using (var destination = new FileStream(partPath, startOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // The source is positioned at the part file's length so that appended bytes continue
            // exactly where the file on disk ends.
            source.Seek(startOffset, SeekOrigin.Begin);

            var buffer = new byte[1024 * 1024];
            long transferred = startOffset;
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), job.Cancellation.Token).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), job.Cancellation.Token).ConfigureAwait(false);
                transferred += read;
                UpdateProgress(job, transferred);
            }
            await destination.FlushAsync(job.Cancellation.Token).ConfigureAwait(false);
        }
        // Overwrite is true, so an existing file at the destination is replaced.
        File.Move(partPath, job.DestinationPath, true);
    }

    private void UpdateProgress(TransferJob job, long bytes)
    {
        job.Transferred = bytes;
        var elapsed = job.Clock.Elapsed.TotalSeconds;
        // The rate is computed only after 0.2 seconds so that a few early bytes do not give a huge
        // figure; 5,000,000 bytes after 2.5 seconds gives 2,000,000 per second.
        if (elapsed > 0.2)
        {
            job.BytesPerSecond = (bytes - job.ResumedFrom) / elapsed;
        }
        Notify(job);
    }

    private void Complete(TransferJob job, TransferStatus status)
    {
        job.Status = status;
        Notify(job);
    }

    public void Cancel(Guid jobId)
    {
        TransferJob? job;
        lock (_gate) _jobs.TryGetValue(jobId, out job);
        if (job is null) return;
        // Unknown ids are ignored; the empty catch absorbs exceptions from Cancel, such as the one
        // thrown once Dispose has disposed the source.
        try { job.Cancellation.Cancel(); } catch { }
    }

    public int CancelAll(Guid? userId = null)
    {
        List<TransferJob> targets;
        lock (_gate)
        {
            targets = _jobs.Values
                .Where(j => j.Status is TransferStatus.Queued or TransferStatus.Running)
                .Where(j => userId is null || j.UserId == userId.Value)
                .ToList();
        }
        foreach (var job in targets)
        {
            try { job.Cancellation.Cancel(); } catch { }
        }
        // Returns the number of jobs that were Queued or Running when the snapshot was taken.
        return targets.Count;
    }

    public void ClearFinished(Guid? userId = null)
    {
        lock (_gate)
        {
            // Only finished jobs are removed; Queued and Running jobs stay so that Cancel can
            // still reach them.
            var stale = _jobs.Values
                .Where(j => j.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled)
                .Where(j => userId is null || j.UserId == userId.Value)
                .Select(j => j.Id).ToList();
            foreach (var id in stale) _jobs.Remove(id);
        }
    }

    private void Notify(TransferJob job)
    {
        // Handlers run on whichever thread made the change: the enqueuing caller for the first
        // notification and thread-pool threads for most of the others.
        JobUpdated?.Invoke(this, job);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate)
        {
            foreach (var job in _jobs.Values)
            {
                try { job.Cancellation.Cancel(); } catch { }
                job.Cancellation.Dispose();
            }
            _jobs.Clear();
        }
        // Signals any waiter still in the list so that no job stays parked after disposal.
        WakeWaiters();
    }
}
