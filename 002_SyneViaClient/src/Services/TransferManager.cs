/*
 * The client's queue of uploads and downloads against the core's API. Each transfer is a
 * TransferItem that raises change notifications; at most MaxParallel run at once and the rest wait
 * their turn. Uploads go through the chunked upload API (create, PATCH chunks with Content-Range,
 * complete); downloads go through IrisEndpoints.DownloadAsync. Finished tells the final state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows;
using SyneVia.Client.Api;

namespace SyneVia.Client.Services;

public enum TransferState { Waiting, Running, Done, AlreadyThere, Failed, Canceled }

/// <summary>Una subida o una descarga de la cola.</summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    internal TransferItem(bool isUpload, string localPath, string remotePath, long size, Guid? shareId)
    {
        IsUpload = isUpload; LocalPath = localPath; RemotePath = remotePath; Size = size; ShareId = shareId;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public bool IsUpload { get; }
    public string LocalPath { get; }
    /// <summary>Para una subida, la carpeta de destino; para una descarga, la ruta del archivo.</summary>
    public string RemotePath { get; }
    public Guid? ShareId { get; }
    /// <summary>Una subida que sustituye un archivo que el llamador ya mandó a la papelera.</summary>
    internal bool Overwrite { get; init; }
    public string Name => Path.GetFileName(IsUpload ? LocalPath : RemotePath);
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public long Size { get; private set; }
    public long DoneBytes { get; private set; }
    public double BytesPerSecond { get; private set; }
    public TransferState State { get; private set; }
    public string? Error { get; private set; }
    public double Percent => Size > 0 ? Math.Min(100, DoneBytes * 100.0 / Size) : 0;
    public bool IsActive => State is TransferState.Waiting or TransferState.Running;
    public bool CanRetry => State is TransferState.Failed or TransferState.Canceled;

    internal CancellationTokenSource Cancellation { get; private set; } = new();
    private TaskCompletionSource<TransferState> _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Se completa con el estado final (Done, AlreadyThere, Failed o Canceled).</summary>
    public Task<TransferState> Finished => _finished.Task;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetState(TransferState state, string? error = null)
    {
        State = state;
        Error = error;
        if (!IsActive) _finished.TrySetResult(state);
        Changed(nameof(State));
    }

    internal void Report(long done, double bytesPerSecond, long? size = null)
    {
        DoneBytes = done;
        BytesPerSecond = bytesPerSecond;
        if (size is { } s) Size = s;
        Changed(nameof(DoneBytes));
    }

    /// <summary>Deja el elemento listo para volver a la cola.</summary>
    internal void Reset()
    {
        Cancellation = new CancellationTokenSource();
        _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        DoneBytes = 0;
        BytesPerSecond = 0;
        SetState(TransferState.Waiting);
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Subidas y descargas de esta sesión, con un tope de transferencias a la vez.
/// </summary>
public sealed class TransferManager
{
    private readonly IrisApi _api;
    private readonly SemaphoreSlim _slots;

    public TransferManager(IrisApi api, int maxParallel)
    {
        _api = api;
        _slots = new SemaphoreSlim(Math.Max(1, maxParallel));
    }

    /// <summary>Todas las transferencias de la sesión, la más reciente al final.</summary>
    public ObservableCollection<TransferItem> Items { get; } = new();

    public int ActiveCount => Items.ToList().Count(i => i.IsActive);

    /// <summary>Una transferencia llegó a su estado final.</summary>
    public event Action<TransferItem>? Completed;

    /// <summary>
    /// The core knows only the "rename" and "fail" conflict policies, so an upload that replaces a
    /// file (overwrite) relies on the caller having moved the old one to the trash first and is
    /// sent with "rename"; any other upload is sent with "fail" and an existing name ends as
    /// AlreadyThere.
    /// </summary>
    public TransferItem Upload(string localPath, string remoteFolder, bool overwrite = false)
    {
        if (!File.Exists(localPath)) throw new FileNotFoundException("No se encontró el archivo para subir.", localPath);
        return Start(new TransferItem(true, localPath, remoteFolder, new FileInfo(localPath).Length, null) { Overwrite = overwrite });
    }

    public TransferItem Download(string remotePath, string localPath, long size, Guid? shareId = null)
        => Start(new TransferItem(false, localPath, remotePath, size, shareId));

    public void Cancel(TransferItem item)
    {
        try { item.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Cancels every transfer, so none keeps running once the session's connection is disposed.</summary>
    public void Dispose()
    {
        foreach (var item in Items.ToList()) Cancel(item);
    }

    public void Retry(TransferItem item)
    {
        if (!item.CanRetry) return;
        item.Reset();
        _ = Task.Run(() => RunAsync(item));
    }

    public void ClearFinished() => OnUi(() =>
    {
        foreach (var item in Items.Where(i => !i.IsActive).ToList()) Items.Remove(item);
    });

    private TransferItem Start(TransferItem item)
    {
        OnUi(() => Items.Add(item));
        _ = Task.Run(() => RunAsync(item));
        return item;
    }

    /// <summary>The collection is bound to the interface, so it changes on the UI thread.</summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    private async Task RunAsync(TransferItem item)
    {
        var ct = item.Cancellation.Token;
        try
        {
            await _slots.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Finish(item, TransferState.Canceled);
            return;
        }

        try
        {
            item.SetState(TransferState.Running);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var progress = new Progress<long>(done =>
                item.Report(done, clock.Elapsed.TotalSeconds > 0.2 ? done / clock.Elapsed.TotalSeconds : 0));
            var final = TransferState.Done;
            if (item.IsUpload) final = await UploadAsync(item, progress, ct);
            else await IrisEndpoints.DownloadAsync(_api, item.RemotePath, item.LocalPath, progress, ct, item.ShareId);
            item.Report(item.Size, 0);
            Finish(item, final);
        }
        catch (OperationCanceledException)
        {
            Finish(item, TransferState.Canceled);
        }
        catch (Exception ex)
        {
            Finish(item, TransferState.Failed, Ui.Describe(ex));
        }
        finally
        {
            _slots.Release();
        }
    }

    private void Finish(TransferItem item, TransferState state, string? error = null)
    {
        item.SetState(state, error);
        Completed?.Invoke(item);
    }

    /// <summary>
    /// Creates the upload session, sends the file in chunks of the size the server asks for and
    /// completes it. A 409 (name_conflict) on creation is reported as already there.
    /// </summary>
    private async Task<TransferState> UploadAsync(TransferItem item, IProgress<long> progress, CancellationToken ct)
    {
        string sha;
        await using (var hashStream = File.OpenRead(item.LocalPath))
            sha = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, ct)).ToLowerInvariant();

        UploadDto upload;
        try
        {
            upload = await _api.SendAsync<UploadDto>(HttpMethod.Post, "/api/v1/uploads", new
            {
                fileName = item.Name,
                size = item.Size,
                sha256 = sha,
                targetPath = item.RemotePath.Trim('/'),
                conflictPolicy = item.Overwrite ? "rename" : "fail",
                contentType = "application/octet-stream",
                sourcePath = item.LocalPath,
                sourceModifiedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(item.LocalPath), TimeSpan.Zero),
            }, ct);
        }
        catch (IrisApiException ex) when (ex.Status == 409)
        {
            return TransferState.AlreadyThere;
        }

        var chunkSize = Math.Max(64 * 1024, Math.Min(upload.ChunkSize, upload.MaxChunkBytes));
        var buffer = new byte[chunkSize];
        var offset = upload.ReceivedBytes;
        await using (var stream = File.OpenRead(item.LocalPath))
        {
            stream.Seek(offset, SeekOrigin.Begin);
            int read;
            while (offset < item.Size && (read = await stream.ReadAsync(buffer.AsMemory(0, chunkSize), ct)) > 0)
            {
                var start = offset;
                var chunk = buffer[..read];
                using var response = await _api.SendRawAsync(() =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Patch, "/api/v1/uploads/" + upload.UploadId) { Content = new ByteArrayContent(chunk) };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    request.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, start + read - 1, item.Size);
                    request.Headers.Add("X-Chunk-SHA256", Convert.ToHexString(SHA256.HashData(chunk)).ToLowerInvariant());
                    return request;
                }, ct);
                offset += read;
                progress.Report(offset);
            }
        }

        await _api.SendAsync(HttpMethod.Post, "/api/v1/uploads/" + upload.UploadId + "/complete", new { sha256 = sha }, ct);
        return TransferState.Done;
    }
}
