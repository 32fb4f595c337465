/*
 * Tracks resumable uploads as rows in the upload_sessions SQLite table, each backed by a .part
 * file in the user's .iris-temp folder. CreateAsync reserves quota, creates the empty temp file
 * and inserts an active row. AppendChunkAsync then writes chunks strictly at the stored offset.
 * CompleteAsync checks the size and SHA-256 and hands the file to FileService.PublishUpload, while
 * AbortAsync and Expire delete the temp file and close the row. Three in-memory maps guarded by
 * _gate hold quota reservations, per-upload semaphores and the cancellation source of the chunk
 * being written. Recover runs once per instance to rebuild reservations and reconcile rows with
 * the files on disk.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

public sealed class UploadSessionService
{
    /// <summary>
    /// These values are stored in the status column, and the SQL text below repeats them as
    /// literals ('active', 'completed', 'aborted', 'expired'), so renaming a constant also means
    /// editing those queries.
    /// </summary>
    public const string StatusActive = "active";
    public const string StatusCompleted = "completed";
    public const string StatusAborted = "aborted";
    public const string StatusExpired = "expired";
    /// <summary>
    /// This is an inclusive upper bound checked by CreateAsync, and a size of 0 is accepted as
    /// well.
    /// </summary>
    public const long MaxUploadBytes = 53_687_091_200;
    public const int PreferredChunkBytes = 4 * 1024 * 1024;
    /// <summary>
    /// AppendChunkAsync rejects any inclusive range longer than this, 8 * 1024 * 1024 = 8,388,608
    /// bytes, before it reads the body.
    /// </summary>
    public const int MaxChunkBytes = 8 * 1024 * 1024;

    /// <summary>
    /// ExpiresAt starts at creation plus this span and moves forward again on every accepted chunk,
    /// so it limits idle time rather than the total length of an upload.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(24);
    private readonly Database _database;
    private readonly IrisPaths _paths;
    private readonly UserService _users;
    private readonly FileService _files;
    private readonly ActivityService _activity;
    private readonly WriteGate _writeGate;
    /// <summary>
    /// Maps an upload id to the value returned by ReserveUploadQuota. An entry means the quota is
    /// held, and ReleaseReservation removes it and returns the bytes exactly once. The map lives
    /// only in memory, which is why Recover rebuilds it after a restart.
    /// </summary>
    private readonly Dictionary<Guid, long> _reserved = new();
    /// <summary>
    /// Holds one SemaphoreSlim(1,1) per upload, created on first use by GetLock. Appending,
    /// completing and aborting all wait on it, so only one of them touches a session's temp file
    /// and row at a time.
    /// </summary>
    private readonly Dictionary<Guid, SemaphoreSlim> _locks = new();
    /// <summary>
    /// Holds the linked cancellation source of the chunk currently being written for each upload. A
    /// later chunk, complete or abort can then cancel a stalled body read before it waits on the
    /// semaphore.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _inFlightChunks = new();
    /// <summary>
    /// Monitor for the three dictionaries and _recovered. Code inside it cannot await, so it is
    /// only ever held for short synchronous steps.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set by the first Recover call, which makes later calls return immediately.
    /// </summary>
    private bool _recovered;

    /// <summary>
    /// Tiempo máximo de inactividad entre lecturas del cuerpo de un chunk.
    /// Permite cortar las conexiones "slowloris" que abren un chunk y no envían
    /// bytes, reteniendo el lock de la sesión indefinidamente y bloqueando la
    /// finalización o el aborto de la subida. Se expone como propiedad para que
    /// las pruebas puedan acortarlo sin esperar el valor de producción.
    /// </summary>
    internal TimeSpan ChunkIdleTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public UploadSessionService(
        Database database,
        IrisPaths paths,
        UserService users,
        FileService files,
        ActivityService activity,
        WriteGate? writeGate = null)
    {
        _database = database;
        _paths = paths;
        _users = users;
        _files = files;
        _activity = activity;
        // Without an explicit gate, the one from FileService is used, so uploads and other file
        // writes share the same write gate.
        _writeGate = writeGate ?? files.WriteGate;
    }

    public async Task<UploadSessionRecord> CreateAsync(
        Guid userId,
        string fileName,
        long size,
        string? sha256,
        string? targetPath,
        string? conflictPolicy,
        string? contentType,
        string? remoteAddress,
        CancellationToken cancellationToken = default,
        FileOrigin? origin = null)
    {
        // The lease is taken before any validation and is disposed only when the method returns,
        // so the file creation and the insert both run inside it.
        using var lease = _writeGate.BeginWrite("iniciar una subida");
        cancellationToken.ThrowIfCancellationRequested();
        var user = RequireUser(userId);
        if (user.UploadSuspended)
            throw new UploadSuspendedException("Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
        // A size of 0 is valid. Such a session starts with ReceivedBytes equal to Size, so
        // CompleteAsync can succeed without any chunk, and any chunk is refused because end >=
        // Size.
        if (size < 0 || size > MaxUploadBytes)
            throw new ArgumentException($"El tamano debe estar entre 0 y {MaxUploadBytes} bytes.");

        fileName = PathGuard.ValidateFileName(fileName);
        // A null or blank policy becomes "rename", and input such as " FAIL " normalizes to
        // "fail". Any other value throws.
        var policy = string.IsNullOrWhiteSpace(conflictPolicy)
            ? "rename"
            : conflictPolicy.Trim().ToLowerInvariant();
        if (policy is not ("rename" or "fail"))
            throw new ArgumentException("conflictPolicy debe ser 'rename' o 'fail'.");

        // This throws for a malformed hash and gives null when none was sent, in which case no
        // hash is required at creation.
        var normalizedHash = NormalizeHash(sha256);
        var filesRoot = _files.GetUserFilesRoot(user.Id);
        var relative = PathGuard.NormalizeRelative(targetPath);
        // With no target folder, the upload goes to the category folder chosen by classifying the
        // file name.
        if (relative.Length == 0)
            relative = FileClassifier.GetCategoryFolder(FileClassifier.Classify(fileName));

        var directory = PathGuard.ResolveUnder(filesRoot, relative, mustExist: false);
        Directory.CreateDirectory(directory);
        // The path is resolved a second time now that the folder exists, this time requiring it to
        // exist.
        directory = PathGuard.ResolveUnder(filesRoot, relative, mustExist: true);

        // This check runs only at creation. The same policy is stored and passed again to
        // PublishUpload at completion.
        if (policy == "fail")
        {
            var destination = Path.Combine(directory, fileName);
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new StorageConflictException("Ya existe un archivo con ese nombre en el destino.");
        }

        var id = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var expires = now.Add(SessionLifetime);
        // The temp name is the session id in "N" format plus ".part". The row stores it as
        // ".iris-temp/<name>", and later calls resolve it with ResolveInternalUnder.
        var tempDir = EnsureTempDirectory(filesRoot);
        var tempFile = $"{id:N}.part";
        var tempPath = Path.Combine(tempDir, tempFile);
        // The quota is reserved outside the try block. If reserving throws, nothing needs to be
        // undone, because the temp file has not been created yet.
        var reservation = _files.ReserveUploadQuota(user.Id, size);
        // This stays false until the row is inserted and the reservation is recorded in _reserved.
        // The finally block uses it to undo partial work.
        var reserved = false;

        try
        {
            // CreateNew fails if a file with that name already exists. The empty .part file is
            // made before the row so that a new active row normally has a file on disk.
            await using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.Asynchronous))
            {
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            var record = new UploadSessionRecord
            {
                Id = id,
                UserId = user.Id,
                FileName = fileName,
                TargetPath = relative,
                TempName = $".iris-temp/{tempFile}",
                Size = size,
                ReceivedBytes = 0,
                Sha256Expected = normalizedHash,
                ContentType = Trim(contentType, 160),
                ConflictPolicy = policy,
                Status = StatusActive,
                CreatedAt = now,
                UpdatedAt = now,
                ExpiresAt = expires,
                RemoteAddress = Trim(remoteAddress, 64),
                Origin = origin?.Trimmed()
            };

            using (var connection = _database.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    INSERT INTO upload_sessions(id, user_id, file_name, target_path, temp_name, size,
                        received_bytes, sha256_expected, content_type, conflict_policy, status,
                        created_at, updated_at, expires_at, remote_address, origin)
                    VALUES ($id, $userId, $fileName, $targetPath, $tempName, $size,
                        $received, $sha, $contentType, $policy, 'active',
                        $createdAt, $updatedAt, $expires, $remote, $origin)
                    """;
                command.Parameters.AddWithValue("$id", id.ToString());
                command.Parameters.AddWithValue("$userId", user.Id.ToString());
                command.Parameters.AddWithValue("$fileName", fileName);
                command.Parameters.AddWithValue("$targetPath", relative);
                command.Parameters.AddWithValue("$tempName", record.TempName);
                command.Parameters.AddWithValue("$size", size);
                command.Parameters.AddWithValue("$received", 0L);
                command.Parameters.AddWithValue("$sha", (object?)normalizedHash ?? DBNull.Value);
                command.Parameters.AddWithValue("$contentType", (object?)record.ContentType ?? DBNull.Value);
                command.Parameters.AddWithValue("$policy", policy);
                command.Parameters.AddWithValue("$createdAt", DbExtensions.Fmt(now));
                command.Parameters.AddWithValue("$updatedAt", DbExtensions.Fmt(now));
                command.Parameters.AddWithValue("$expires", DbExtensions.Fmt(expires));
                command.Parameters.AddWithValue("$remote", (object?)record.RemoteAddress ?? DBNull.Value);
                command.Parameters.AddWithValue("$origin", (object?)record.Origin?.ToJson() ?? DBNull.Value);
                command.ExecuteNonQuery();
            }

            // From here the reservation is owned by _reserved, and ReleaseReservation frees it on
            // complete, abort or expiry.
            lock (_gate) _reserved[id] = reservation;
            reserved = true;
            _activity.Log(user.Id, "upload.start", $"{fileName} ({size} bytes, {id:N})", remoteAddress);
            return record;
        }
        finally
        {
            // Any failure before the reservation was recorded, such as file creation, cancellation
            // or the insert, removes the temp file and returns the quota so nothing is left
            // behind.
            if (!reserved)
            {
                TryDelete(tempPath);
                _files.ReleaseUploadQuota(user.Id, reservation);
            }
        }
    }

    /// <summary>
    /// Reads one session for its owner and expires it on the spot if it is still active but past
    /// ExpiresAt. Expired sessions are reported as UploadExpiredException, and completed or aborted
    /// ones are returned as they are.
    /// </summary>
    public UploadSessionRecord Get(Guid userId, Guid uploadId)
    {
        var record = Load(userId, uploadId) ?? throw new UploadNotFoundException();
        if (record.Status == StatusActive && record.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            // Expirar toma los locks del upload y de la cuenta; debe pasar por el
            // protocolo de cierre como el resto de escrituras de subida.
            using (_writeGate.BeginWrite("expirar una sesión de subida"))
                record = ExpireIfDue(userId, uploadId) ?? throw new UploadNotFoundException();
        }

        if (record.Status == StatusExpired)
            throw new UploadExpiredException();
        return record;
    }

    /// <summary>
    /// Returns the user's sessions newest-updated first, optionally filtered by a trimmed,
    /// lower-cased status. Unlike Get, it does not expire overdue rows, so an old session can still
    /// show as active.
    /// </summary>
    public List<UploadSessionRecord> List(Guid userId, string? status = null)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = string.IsNullOrWhiteSpace(status)
            ? """
              SELECT * FROM upload_sessions
              WHERE user_id = $userId
              ORDER BY updated_at DESC
              """
            : """
              SELECT * FROM upload_sessions
              WHERE user_id = $userId AND status = $status
              ORDER BY updated_at DESC
              """;
        command.Parameters.AddWithValue("$userId", userId.ToString());
        if (!string.IsNullOrWhiteSpace(status))
            command.Parameters.AddWithValue("$status", status.Trim().ToLowerInvariant());

        using var reader = command.ExecuteReader();
        var sessions = new List<UploadSessionRecord>();
        while (reader.Read())
            sessions.Add(Map(reader));
        return sessions;
    }

    /// <summary>
    /// Start and end are inclusive byte positions, and total must equal the declared size. For
    /// example, start 0 and end 4,194,303 give a length of 4,194,304 bytes. The data is written
    /// only at the current ReceivedBytes offset, and the offset advances only after the body is
    /// fully written and any chunk hash matches.
    /// </summary>
    public async Task<UploadSessionRecord> AppendChunkAsync(
        Guid userId,
        Guid uploadId,
        long start,
        long end,
        long total,
        string? chunkSha256,
        Stream body,
        string? remoteAddress,
        CancellationToken cancellationToken = default)
    {
        if (start < 0 || end < start)
            throw new ArgumentException("El rango del chunk no es valido.");

        var length = end - start + 1;
        // Because start is at least 0 and end is at least start, the only way to get a
        // non-positive length is overflow: end = long.MaxValue with start = 0 wraps to
        // long.MinValue, and this check catches it.
        if (length <= 0)
            throw new ArgumentException("El chunk esta vacio.");
        if (length > MaxChunkBytes)
            throw new ChunkTooLargeException(MaxChunkBytes);

        using var lease = _writeGate.BeginWrite("recibir un fragmento de subida");
        var expectedHash = NormalizeHash(chunkSha256);
        var uploadLock = GetLock(uploadId);
        // Un nuevo intento preempta al que quede de la conexión anterior (stream
        // colgado por un cliente bloqueado): cancelarlo libera el lock para que
        // el reintento, y de paso un complete/abort, puedan entrar.
        CancelInFlightChunk(uploadId);
        // The wait uses the caller's token only. The linked source is created after the semaphore
        // is acquired, so only the chunk that holds the lock is registered for cancellation.
        await uploadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // This source is cancelled by the caller's token, by CancelInFlightChunk from a later
        // request, or by the idle timer set with CancelAfter.
        using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate) _inFlightChunks[uploadId] = chunkCts;
        try
        {
            var record = Load(userId, uploadId) ?? throw new UploadNotFoundException();
            // A row can still say active after its time has passed. In that case it is expired
            // here, deleting the temp file and releasing the quota, before the error is thrown.
            if (record.Status == StatusExpired || record.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                if (record.Status == StatusActive)
                    Expire(record, "La sesion de subida expiro.");
                throw new UploadExpiredException();
            }
            if (record.Status != StatusActive)
                throw new UploadStateException("upload_not_active", "La sesion de subida ya no esta activa.");
            // A mismatched total is reported as an offset error carrying the current
            // ReceivedBytes, so the client can resynchronize.
            if (total != record.Size)
                throw new UploadOffsetException(record.ReceivedBytes);

            var user = RequireUser(record.UserId);
            if (user.UploadSuspended)
                throw new UploadSuspendedException("Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
            // A chunk lying entirely below the offset is a resend of data already stored. The
            // record is returned without reading the body. For example, with 8,388,608 bytes
            // received, a chunk 0..4,194,303 returns at once.
            if (end < record.ReceivedBytes)
                return record;
            // A chunk that overlaps the offset, such as start 4,194,304 with 8,388,608 received,
            // is rejected along with any gap, and the error carries the offset to resend from.
            if (start != record.ReceivedBytes)
                throw new UploadOffsetException(record.ReceivedBytes);
            // The last byte must fall before Size. With Size 10 and 8 received, the chunk 8..9 is
            // accepted, but 8..10 is rejected because end 10 >= 10.
            if (end >= record.Size)
                throw new UploadOffsetException(record.ReceivedBytes);

            var filesRoot = _files.GetUserFilesRoot(user.Id);
            var tempPath = PathGuard.ResolveInternalUnder(filesRoot, record.TempName);
            if (!File.Exists(tempPath))
                throw new UploadStateException("upload_temp_missing", "El temporal de la subida no existe. Reinicia la transferencia.");
            // A temp file shorter than the recorded offset cannot be extended safely, so the
            // client is asked to restart the transfer.
            if (new FileInfo(tempPath).Length < record.ReceivedBytes)
                throw new UploadStateException("upload_temp_missing", "El temporal de la subida esta incompleto. Reinicia la transferencia.");

            var chunkBytesWritten = 0L;
            byte[]? computedHash = null;
            try
            {
                await using var file = new FileStream(
                    tempPath,
                    FileMode.Open,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Cutting the file back to the acknowledged offset drops any tail left by an
                // earlier failed write. Seeking there makes this chunk land exactly at
                // ReceivedBytes.
                file.SetLength(record.ReceivedBytes);
                file.Seek(record.ReceivedBytes, SeekOrigin.Begin);

                // The hash is only computed when the client sent a chunk hash.
                using var chunkHash = expectedHash is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[128 * 1024];
                while (chunkBytesWritten < length)
                {
                    // Each read asks for at most 128 KiB and never more than the chunk still
                    // needs, so extra bytes in the body are left unread.
                    var readLength = (int)Math.Min(buffer.Length, length - chunkBytesWritten);
                    // Cada lectura del cuerpo rearma el timeout de inactividad.
                    // Si vence, el chunk se trata como interrumpido.
                    chunkCts.CancelAfter(ChunkIdleTimeout);
                    var read = await body.ReadAsync(buffer.AsMemory(0, readLength), chunkCts.Token).ConfigureAwait(false);
                    // If the body ends before length bytes arrive, this error reaches the general
                    // catch, which truncates the file and rethrows.
                    if (read == 0) throw new IOException("El cuerpo del chunk termino antes de lo indicado.");
                    await file.WriteAsync(buffer.AsMemory(0, read), chunkCts.Token).ConfigureAwait(false);
                    chunkHash?.AppendData(buffer, 0, read);
                    chunkBytesWritten += read;
                }
                // The idle timer is switched off once the body is read, so the flush is not cut
                // short by it. The flush uses only the caller's token.
                chunkCts.CancelAfter(Timeout.InfiniteTimeSpan);
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (chunkHash is not null) computedHash = chunkHash.GetHashAndReset();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Recorta cualquier resto parcial del chunk para no desfasar el offset.
                TryTruncate(tempPath, record.ReceivedBytes);
                // This path is reached when chunkCts was cancelled by the idle timeout or by a
                // newer request, not by the caller. The error carries the unchanged offset, so the
                // client resends from there. Cancellation by the caller does not pass the filter
                // and goes to the handler below.
                throw new UploadStateException("upload_chunk_interrupted",
                    "El envio del chunk se interrumpio. Vuelve a enviarlo desde el desplazamiento indicado.",
                    new { receivedBytes = record.ReceivedBytes });
            }
            catch
            {
                // Every other failure, including cancellation by the caller and a short body, cuts
                // the file back to the last acknowledged offset and rethrows the original
                // exception.
                TryTruncate(tempPath, record.ReceivedBytes);
                throw;
            }

            if (expectedHash is not null)
            {
                // The computed hash is formatted as lowercase hex to match NormalizeHash, so an
                // ordinal comparison is enough.
                if (!string.Equals(Convert.ToHexString(computedHash!).ToLowerInvariant(), expectedHash, StringComparison.Ordinal))
                {
                    TryTruncate(tempPath, record.ReceivedBytes);
                    throw new UploadHashMismatchException("El SHA-256 del chunk no coincide. No se avanzo el desplazamiento.");
                }
            }

            // The offset advances only here, after a full write and a passing hash check.
            record.ReceivedBytes += chunkBytesWritten;
            record.UpdatedAt = DateTimeOffset.UtcNow;
            // Each accepted chunk pushes expiry another SessionLifetime past now.
            record.ExpiresAt = record.UpdatedAt.Add(SessionLifetime);
            using (var connection = _database.Open())
            using (var command = connection.CreateCommand())
            {
                // The status = 'active' filter leaves a row that was closed in the meantime
                // untouched.
                command.CommandText = """
                    UPDATE upload_sessions
                    SET received_bytes = $received, updated_at = $updatedAt, expires_at = $expires
                    WHERE id = $id AND user_id = $userId AND status = 'active'
                    """;
                command.Parameters.AddWithValue("$received", record.ReceivedBytes);
                command.Parameters.AddWithValue("$updatedAt", DbExtensions.Fmt(record.UpdatedAt));
                command.Parameters.AddWithValue("$expires", DbExtensions.Fmt(record.ExpiresAt));
                command.Parameters.AddWithValue("$id", record.Id.ToString());
                command.Parameters.AddWithValue("$userId", userId.ToString());
                command.ExecuteNonQuery();
            }

            return record;
        }
        finally
        {
            // The entry is removed only if it still points to this chunk's source. The using
            // declaration disposes chunkCts after this block, which is why CancelInFlightChunk
            // tolerates ObjectDisposedException.
            lock (_gate)
            {
                if (_inFlightChunks.TryGetValue(uploadId, out var registered) && ReferenceEquals(registered, chunkCts))
                    _inFlightChunks.Remove(uploadId);
            }
            // Releasing last lets the next waiter, such as a resent chunk, a complete or an abort,
            // see the updated row.
            uploadLock.Release();
        }
    }

    /// <summary>
    /// Si hay un chunk en escritura de la sesión (stream colgado y por reanudar),
    /// lo cancela. Corre antes de esperar el lock: complete y abort siempre prevalecen.
    /// </summary>
    private void CancelInFlightChunk(Guid uploadId)
    {
        CancellationTokenSource? inFlight;
        // The source is looked up under _gate but cancelled outside it, so cancellation callbacks
        // never run while the monitor is held.
        lock (_gate) _inFlightChunks.TryGetValue(uploadId, out inFlight);
        try { inFlight?.Cancel(); }
        catch (ObjectDisposedException) { /* el chunk terminó justo ahora */ }
    }

    /// <summary>
    /// Publishes a fully received upload after checking its state, size and hash, and marks the row
    /// completed with the final hash and path. Repeating the call on a completed session returns
    /// the item already published when it can still be found.
    /// </summary>
    public async Task<StorageItem> CompleteAsync(
        Guid userId,
        Guid uploadId,
        string? sha256,
        string? remoteAddress,
        CancellationToken cancellationToken = default)
    {
        using var lease = _writeGate.BeginWrite("completar una subida");
        var requestHash = NormalizeHash(sha256);
        var uploadLock = GetLock(uploadId);
        CancelInFlightChunk(uploadId);
        await uploadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var record = Load(userId, uploadId) ?? throw new UploadNotFoundException();
            // Completion is repeatable: the item at CompletedPath is returned if it still exists,
            // and otherwise the call fails as not active.
            if (record.Status == StatusCompleted)
            {
                if (!string.IsNullOrWhiteSpace(record.CompletedPath))
                {
                    var existing = await _files.GetItemAsync(userId, record.CompletedPath).ConfigureAwait(false);
                    if (existing is not null)
                        return existing;
                }
                throw new UploadStateException("upload_not_active", "La sesion de subida ya fue completada.");
            }
            if (record.Status == StatusExpired || record.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                if (record.Status == StatusActive)
                    Expire(record, "La sesion de subida expiro.");
                throw new UploadExpiredException();
            }
            if (record.Status != StatusActive)
                throw new UploadStateException("upload_not_active", "La sesion de subida no esta activa.");
            // Every byte must have been acknowledged. A zero-size session passes here with no
            // chunks at all.
            if (record.ReceivedBytes != record.Size)
                throw new UploadStateException("upload_incomplete", "La subida aun no recibio todos los bytes.", new { receivedBytes = record.ReceivedBytes });

            // A hash declared at creation takes priority, and the request hash is used only when
            // none was declared. If neither exists, nothing is checked, but the computed hash is
            // still stored as sha256_final.
            var expected = record.Sha256Expected ?? requestHash;
            if (record.Sha256Expected is not null && requestHash is not null &&
                !string.Equals(record.Sha256Expected, requestHash, StringComparison.Ordinal))
                throw new UploadHashMismatchException("El SHA-256 indicado no coincide con el declarado al iniciar.");

            var user = RequireUser(userId);
            if (user.UploadSuspended)
                throw new UploadSuspendedException("Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
            var filesRoot = _files.GetUserFilesRoot(user.Id);
            var tempPath = PathGuard.ResolveInternalUnder(filesRoot, record.TempName);
            if (!File.Exists(tempPath))
                throw new UploadStateException("upload_temp_missing", "El temporal de la subida no existe. Reinicia la transferencia.");

            var length = new FileInfo(tempPath).Length;
            // The length on disk is checked again because the row and the file can disagree, for
            // example after a file was truncated outside this service.
            if (length != record.Size)
                throw new UploadStateException("upload_incomplete", "El temporal no contiene todos los bytes esperados.", new { receivedBytes = length });

            // This reads the whole temp file once, holding the upload lock and the write lease for
            // the duration.
            var actualHash = await ComputeFileHashAsync(tempPath, cancellationToken).ConfigureAwait(false);
            if (expected is not null && !string.Equals(expected, actualHash, StringComparison.Ordinal))
                throw new UploadHashMismatchException("El SHA-256 del archivo no coincide. No se publico.");

            // The reservation can be missing, for example when Recover skipped it for a suspended
            // account. This reserves again before publishing.
            EnsureReservation(record);
            _files.EnsureUploadCanPublish(user.Id, record.Size);
            var item = _files.PublishUpload(
                user.Id,
                tempPath,
                record.FileName,
                record.Size,
                record.TargetPath,
                actualHash,
                record.ConflictPolicy,
                remoteAddress,
                record.Origin);
            using (var connection = _database.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    UPDATE upload_sessions
                    SET status = 'completed', received_bytes = $received, sha256_final = $sha,
                        completed_path = $path, updated_at = $updatedAt, last_error = NULL
                    WHERE id = $id AND user_id = $userId AND status = 'active'
                    """;
                command.Parameters.AddWithValue("$received", record.Size);
                command.Parameters.AddWithValue("$sha", actualHash);
                command.Parameters.AddWithValue("$path", item.RelativePath);
                command.Parameters.AddWithValue("$updatedAt", DbExtensions.Fmt(DateTimeOffset.UtcNow));
                command.Parameters.AddWithValue("$id", record.Id.ToString());
                command.Parameters.AddWithValue("$userId", userId.ToString());
                command.ExecuteNonQuery();
            }
            // The quota is released only after the publish and the row update succeed. An
            // exception earlier keeps the reservation in place, since the session is still active.
            ReleaseReservation(record);
            _activity.Log(user.Id, "upload.complete", $"{item.RelativePath} ({item.Size} bytes)", remoteAddress);
            return item;
        }
        finally
        {
            uploadLock.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already-completed task. The semaphore wait has no timeout
    /// or token, and CancelInFlightChunk runs first, so a stalled chunk does not block it.
    /// </summary>
    public Task AbortAsync(Guid userId, Guid uploadId, string? remoteAddress = null)
    {
        using var lease = _writeGate.BeginWrite("abortar una subida");
        var uploadLock = GetLock(uploadId);
        CancelInFlightChunk(uploadId);
        uploadLock.Wait();
        try
        {
            var record = Load(userId, uploadId);
            // Unknown and completed sessions are a no-op, so aborting the same upload twice does
            // not fail.
            if (record is null || record.Status == StatusCompleted) return Task.CompletedTask;
            // The temp file is removed for active, expired and aborted sessions alike. Only an
            // active row is marked aborted and logged.
            DeleteTempFile(record);
            if (record.Status == StatusActive)
            {
                using var connection = _database.Open();
                using var command = connection.CreateCommand();
                command.CommandText = """
                    UPDATE upload_sessions
                    SET status = 'aborted', updated_at = $updatedAt
                    WHERE id = $id AND user_id = $userId AND status = 'active'
                    """;
                command.Parameters.AddWithValue("$updatedAt", DbExtensions.Fmt(DateTimeOffset.UtcNow));
                command.Parameters.AddWithValue("$id", uploadId.ToString());
                command.Parameters.AddWithValue("$userId", userId.ToString());
                command.ExecuteNonQuery();
                _activity.Log(userId, "upload.abort", $"{record.FileName} ({record.Id:N})", remoteAddress);
            }
            // Any reservation still held for a session that was not completed is returned here.
            ReleaseReservation(record);
            return Task.CompletedTask;
        }
        finally
        {
            uploadLock.Release();
        }
    }

    /// <summary>
    /// Rebuilds in-memory state after a restart. Every active row is expired or reconciled with its
    /// temp file, quota reservations are taken again, and .part files with no active session are
    /// deleted.
    /// </summary>
    public void Recover()
    {
        using var lease = _writeGate.BeginWrite("recuperar sesiones de subida");
        lock (_gate)
        {
            if (_recovered) return;
            // The flag is set before the work starts, so a run that throws partway is not retried
            // by a later call.
            _recovered = true;
        }

        var active = new List<UploadSessionRecord>();
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT * FROM upload_sessions WHERE status = 'active'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                active.Add(Map(reader));
        }

        foreach (var record in active)
        {
            // Sessions that ran out while the server was down are expired before anything else is
            // checked.
            if (record.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                Expire(record, "La sesion de subida expiro durante el reinicio.");
                continue;
            }

            var filesRoot = _files.GetUserFilesRoot(record.UserId);
            var tempPath = PathGuard.ResolveInternalUnder(filesRoot, record.TempName);
            if (!File.Exists(tempPath))
            {
                // Una sesión puede sobrevivir a un cierre brusco antes de crear
                // el temporal: sin bytes recibidos, se vuelve a crear el archivo
                // vacío en lugar de expirar la sesión.
                if (record.ReceivedBytes == 0)
                {
                    EnsureTempDirectory(filesRoot);
                    try
                    {
                        using var created = new FileStream(
                            tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    }
                    catch (IOException)
                    {
                        // Si no se pudo crear, no se toca ni se expira nada aquí.
                    }
                }
                else
                {
                    Expire(record, "El temporal desaparecio durante el reinicio.");
                    continue;
                }
            }

            // The file may have been created just above or may already exist. If the create
            // failed, this check skips the length fix.
            if (File.Exists(tempPath))
            {
                var length = new FileInfo(tempPath).Length;
                // The offset is lowered to the bytes actually on disk. For example, a row with
                // 8,388,608 received and a 6,291,456-byte file becomes 6,291,456, and the client
                // resumes there. A longer file is left alone, since the next chunk calls
                // SetLength.
                if (length < record.ReceivedBytes)
                {
                    record.ReceivedBytes = length;
                    using var connection = _database.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "UPDATE upload_sessions SET received_bytes = $received WHERE id = $id AND status = 'active'";
                    command.Parameters.AddWithValue("$received", length);
                    command.Parameters.AddWithValue("$id", record.Id.ToString());
                    command.ExecuteNonQuery();
                }
            }

            // Sessions already present in _reserved keep their entry. The rest reserve quota
            // again: if the quota no longer fits, the session expires, and if
            // UploadSuspendedException is thrown it stays active with no reservation until
            // EnsureReservation runs at completion.
            var alreadyReserved = false;
            lock (_gate)
                alreadyReserved = _reserved.ContainsKey(record.Id);
            if (!alreadyReserved)
            {
                try
                {
                    var reservation = _files.ReserveUploadQuota(record.UserId, record.Size);
                    lock (_gate)
                        _reserved[record.Id] = reservation;
                }
                catch (QuotaExceededException)
                {
                    Expire(record, "La cuota ya no permite reanudar esta subida.");
                }
                catch (UploadSuspendedException)
                {
                }
            }
        }

        // Expire changes Status on these same objects, so sessions expired in the loop above are
        // left out of the keep set and their files count as orphans.
        CleanupOrphanTemps(active);
        // The count includes only the sessions that are still active after the loop.
        _activity.Log(null, "upload.recover", $"Recuperadas {active.Count(x => x.Status == StatusActive)} sesiones de subida activas.");
    }

    /// <summary>
    /// Expires every active row whose expires_at is at or before now and returns how many rows were
    /// selected, whether or not each one changed.
    /// </summary>
    public int CleanupExpired()
    {
        using var lease = _writeGate.BeginWrite("limpiar sesiones de subida vencidas");
        var expired = new List<UploadSessionRecord>();
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT * FROM upload_sessions
                WHERE status = 'active' AND expires_at <= $now
                """;
            command.Parameters.AddWithValue("$now", DbExtensions.Fmt(DateTimeOffset.UtcNow));
            using var reader = command.ExecuteReader();
            while (reader.Read())
                expired.Add(Map(reader));
        }

        foreach (var record in expired)
            ExpireIfDue(record.UserId, record.Id);

        return expired.Count;
    }

    /// <summary>
    /// Takes the upload's lock, so no chunk or completion holding it is cut short, and expires the
    /// session only if it is still active and overdue. The row is reloaded after taking the lock,
    /// because it may have changed since the caller read it. Returns null when the row is gone.
    /// </summary>
    private UploadSessionRecord? ExpireIfDue(Guid userId, Guid uploadId)
    {
        var uploadLock = GetLock(uploadId);
        uploadLock.Wait();
        try
        {
            var record = Load(userId, uploadId);
            if (record is not null && record.Status == StatusActive && record.ExpiresAt <= DateTimeOffset.UtcNow)
                record = Expire(record, "La sesion de subida expiro.");
            return record;
        }
        finally
        {
            uploadLock.Release();
        }
    }

    /// <summary>
    /// The temp file is deleted first, then the row is closed, then the quota is released, and last
    /// the in-memory record is updated so callers see the new state. The status filter makes a
    /// second expiry of the same row a no-op in the database.
    /// </summary>
    private UploadSessionRecord Expire(UploadSessionRecord record, string reason)
    {
        DeleteTempFile(record);
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                UPDATE upload_sessions
                SET status = 'expired', updated_at = $updatedAt, last_error = $error
                WHERE id = $id AND status = 'active'
                """;
            command.Parameters.AddWithValue("$updatedAt", DbExtensions.Fmt(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$error", reason);
            command.Parameters.AddWithValue("$id", record.Id.ToString());
            command.ExecuteNonQuery();
        }
        ReleaseReservation(record);
        record.Status = StatusExpired;
        record.LastError = reason;
        return record;
    }

    private void CleanupOrphanTemps(List<UploadSessionRecord> active)
    {
        // Without configured storage there is no users folder to scan.
        if (!_paths.HasStorage)
            return;

        // These are the temp file names to keep, compared without regard to case.
        var activeTemps = new HashSet<string>(
            active.Where(x => x.Status == StatusActive).Select(x => Path.GetFileName(x.TempName)),
            StringComparer.OrdinalIgnoreCase);

        if (!Directory.Exists(_paths.UsersRoot))
            return;

        foreach (var userDir in Directory.EnumerateDirectories(_paths.UsersRoot))
        {
            var tempDir = Path.Combine(userDir, "files", ".iris-temp");
            if (!Directory.Exists(tempDir))
                continue;
            // Only *.part files are considered, and any that no active session claims is deleted.
            foreach (var file in Directory.EnumerateFiles(tempDir, "*.part"))
            {
                if (activeTemps.Contains(Path.GetFileName(file)))
                    continue;
                TryDelete(file);
            }
        }
    }

    /// <summary>
    /// The query filters by both id and owner, so another user's upload id returns null and
    /// surfaces as not found.
    /// </summary>
    private UploadSessionRecord? Load(Guid userId, Guid uploadId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM upload_sessions WHERE id = $id AND user_id = $userId LIMIT 1";
        command.Parameters.AddWithValue("$id", uploadId.ToString());
        command.Parameters.AddWithValue("$userId", userId.ToString());
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Builds a record from the current reader row by column name, so the column order of SELECT *
    /// does not matter.
    /// </summary>
    private static UploadSessionRecord Map(SqliteDataReader reader)
    {
        return new UploadSessionRecord
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            UserId = Guid.Parse(reader.GetString(reader.GetOrdinal("user_id"))),
            FileName = reader.GetString(reader.GetOrdinal("file_name")),
            TargetPath = reader.GetString(reader.GetOrdinal("target_path")),
            TempName = reader.GetString(reader.GetOrdinal("temp_name")),
            Size = reader.GetInt64(reader.GetOrdinal("size")),
            ReceivedBytes = reader.GetInt64(reader.GetOrdinal("received_bytes")),
            Sha256Expected = reader.GetNullableString("sha256_expected"),
            Sha256Final = reader.GetNullableString("sha256_final"),
            ContentType = reader.GetNullableString("content_type"),
            ConflictPolicy = reader.GetString(reader.GetOrdinal("conflict_policy")),
            Status = reader.GetString(reader.GetOrdinal("status")),
            CreatedAt = reader.GetDateTimeOffset("created_at"),
            UpdatedAt = reader.GetDateTimeOffset("updated_at"),
            ExpiresAt = reader.GetDateTimeOffset("expires_at"),
            CompletedPath = reader.GetNullableString("completed_path"),
            LastError = reader.GetNullableString("last_error"),
            RemoteAddress = reader.GetNullableString("remote_address"),
            Origin = FileOrigin.FromJson(reader.GetNullableString("origin"))
        };
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the account is gone or inactive. Suspension is
    /// checked separately by the callers.
    /// </summary>
    private User RequireUser(Guid userId)
    {
        var user = _users.GetById(userId);
        if (user is null)
            throw new UnauthorizedAccessException("La cuenta ya no existe.");
        if (!user.IsActive)
            throw new UnauthorizedAccessException("La cuenta esta desactivada.");
        return user;
    }

    private void EnsureReservation(UploadSessionRecord record)
    {
        lock (_gate)
        {
            if (_reserved.ContainsKey(record.Id))
                return;

            // The reservation is taken while holding _gate, so checking the map and adding to it
            // happen as one step with respect to other users of _reserved.
            _reserved[record.Id] = _files.ReserveUploadQuota(record.UserId, record.Size);
        }
    }

    private void ReleaseReservation(UploadSessionRecord record)
    {
        var release = 0L;
        lock (_gate)
        {
            // Removing the entry under the lock ensures only one caller receives the bytes to
            // release, and the release call itself runs outside the lock.
            if (_reserved.Remove(record.Id, out var bytes))
                release = bytes;
        }
        // A stored reservation of 0, as for an empty upload, is not passed back to FileService.
        if (release > 0)
            _files.ReleaseUploadQuota(record.UserId, release);
    }

    private void DeleteTempFile(UploadSessionRecord record)
    {
        // Every error is swallowed, including a path that fails to resolve, so expiry and abort
        // still update the row.
        try
        {
            var filesRoot = _files.GetUserFilesRoot(record.UserId);
            TryDelete(PathGuard.ResolveInternalUnder(filesRoot, record.TempName));
        }
        catch
        {
        }
    }

    private static string EnsureTempDirectory(string filesRoot)
    {
        // Creating a folder that already exists is not an error, so this can run on every creation
        // and recovery.
        var path = Path.Combine(filesRoot, ".iris-temp");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Returns the same semaphore for an id on every call, so every path that locks an upload waits
    /// on one object.
    /// </summary>
    private SemaphoreSlim GetLock(Guid uploadId)
    {
        lock (_gate)
        {
            if (!_locks.TryGetValue(uploadId, out var semaphore))
            {
                semaphore = new SemaphoreSlim(1, 1);
                _locks[uploadId] = semaphore;
            }
            return semaphore;
        }
    }

    private static async Task<string> ComputeFileHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            hasher.AppendData(buffer, 0, read);
        }
        // The result is lowercase hex, the same format NormalizeHash produces, so callers compare
        // with an ordinal comparison.
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    private static string? NormalizeHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Input is trimmed and lowercased before validation, so " AB12…" with 64 hex digits is
        // accepted as "ab12…". Any other length, or any non-hex character, throws.
        value = value.Trim().ToLowerInvariant();
        if (value.Length != 64 || value.Any(c => !char.IsAsciiHexDigit(c)))
            throw new ArgumentException("El SHA-256 debe tener 64 caracteres hexadecimales.");
        return value;
    }

    private static string? Trim(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        value = value.Trim();
        // Blank input becomes null, and longer text is cut after trimming. For example, a
        // 200-character content type is stored as its first 160 characters.
        return value.Length > maxLength ? value[..maxLength] : value;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Missing files and deletion errors are both ignored, so cleanup paths never throw
            // from here.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private static void TryTruncate(string path, long length)
    {
        try
        {
            // FileShare.ReadWrite lets this open the file while other handles to it are still
            // open. Errors are ignored, so a failed truncate leaves the tail that the next chunk's
            // SetLength removes.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            stream.SetLength(length);
        }
        catch
        {
        }
    }
}
