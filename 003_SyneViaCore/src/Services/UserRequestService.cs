/*
 * Persists account-creation requests from active administrators in the user_requests table and
 * turns pending ones into user accounts from a background loop. Create validates and normalizes
 * the input, inserts a row as pending, or as rejected when the username is taken, and returns at
 * once. RunAsync calls ProcessPendingAsync every five seconds; each pass first returns rows stuck
 * in processing to pending, then claims due rows one at a time with a conditional update and hands
 * them to UserService. Each outcome moves the row to approved, to rejected, or back to pending
 * with a later next_attempt_at, and is logged with the request's correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services
{
    /// <summary>
    /// Stores administrator account requests so they survive web load.
    /// The caller receives the persisted request id immediately and this service
    /// completes the account creation in the background with bounded retry/backoff.
    /// </summary>
    public sealed class UserRequestService
    {
        public const long MaxQuotaBytes = 1024L * 1024L * 1024L * 1024L * 1024L; // 1 PiB

        /// <summary>
        /// Counts claims, and each claim increments attempts before work starts; the fifth failing
        /// attempt ends in rejection instead of another retry.
        /// </summary>
        private const int MaxAttempts = 5;

        /// <summary>
        /// Pause between worker passes in RunAsync, applied also after a pass that threw.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A row left in processing longer than this, judged by updated_at, is put back to pending
        /// by ResetStaleProcessing.
        /// </summary>
        private static readonly TimeSpan StaleProcessing = TimeSpan.FromMinutes(2);

        private readonly Database _database;
        private readonly UserService _users;
        private readonly ActivityService _activity;
        private readonly WriteGate _writeGate;
        /// <summary>
        /// Single-slot semaphore that lets only one ProcessPendingAsync pass run at a time within
        /// this instance; a second caller skips rather than waits.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public UserRequestService(
            Database database,
            UserService users,
            ActivityService activity,
            WriteGate? writeGate = null)
        {
            _database = database;
            _users = users;
            _activity = activity;
            // Falls back to its own WriteGate instance when none is injected.
            _writeGate = writeGate ?? new WriteGate();
        }

        /// <summary>
        /// Validates the requester and input, records the request in one transaction and returns it
        /// without creating the account, which the worker does later. Reusing a request id returns
        /// the stored request instead of inserting again.
        /// </summary>
        public UserRequest Create(
            Guid requestedByUserId,
            string username,
            string displayName,
            string passwordHash,
            UserRole role,
            long quotaBytes,
            bool quotaUnlimited,
            Guid? requestId = null,
            string? remoteAddress = null)
        {
            using var _ = _writeGate.BeginWrite("registrar una solicitud de cuenta");

            // Only an existing, active admin may file requests; the check runs before the id
            // lookup, so it also applies to repeated calls.
            var requester = _users.GetById(requestedByUserId)
                ?? throw new UnauthorizedAccessException("La cuenta que solicita la creación no existe.");
            if (!requester.IsAdmin || !requester.IsActive)
            {
                throw new UnauthorizedAccessException("Solo un administrador activo puede solicitar cuentas.");
            }

            // A null username becomes empty before validation and surrounding spaces are stripped;
            // a blank display name falls back to the trimmed username.
            username = (username ?? string.Empty).Trim();
            displayName = string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim();
            UserService.ValidateUsername(username);
            // Display names longer than 64 characters are cut to their first 64 rather than
            // refused.
            if (displayName.Length > 64)
            {
                displayName = displayName[..64];
            }

            // The request holds a hash, not a password: any value not beginning with the Argon2id
            // encoded-form prefix is refused, and the hash stays in the row until ReadSecret loads
            // it for the worker.
            if (string.IsNullOrWhiteSpace(passwordHash)
                || !passwordHash.StartsWith("$argon2id$", StringComparison.Ordinal))
            {
                throw new ArgumentException("La credencial de la solicitud no es válida.");
            }

            // Any other enum value, including an undefined cast, is refused, so the stored role is
            // admin or user.
            if (role is not (UserRole.Admin or UserRole.User))
            {
                throw new ArgumentException("El rol solicitado no es válido.");
            }

            // The accepted range is 0 to MaxQuotaBytes inclusive.
            if (quotaBytes < 0)
            {
                throw new ArgumentException("La cuota no puede ser negativa.");
            }
            if (quotaBytes > MaxQuotaBytes)
            {
                throw new ArgumentException("La cuota solicitada supera el límite permitido.");
            }
            // Unlimited accounts store quota 0 whatever was passed; a limited account asking for 0
            // gets the default of 10 × 1024³ = 10,737,418,240 bytes.
            if (quotaUnlimited)
            {
                quotaBytes = 0;
            }
            else if (quotaBytes <= 0)
            {
                quotaBytes = UserService.DefaultQuotaBytes;
            }

            // A caller-supplied id makes repeated calls return the same request; Guid.Empty counts
            // as not supplied and a fresh id is drawn.
            var id = requestId is { } supplied && supplied != Guid.Empty
                ? supplied
                : Guid.NewGuid();
            var now = DateTimeOffset.UtcNow;
            // The correlation id is the request id as 32 hex digits without hyphens, tying
            // together every log entry for this request.
            var correlationId = id.ToString("N");

            using var connection = _database.Open();
            using var tx = connection.BeginTransaction();

            // ReadById gets tx because Microsoft.Data.Sqlite requires commands on a connection
            // with an open transaction to name it.
            var existing = ReadById(connection, tx, id);
            // A known id filed by another requester is refused. The same requester gets the stored
            // row back unchanged after committing the read-only transaction, with no new log
            // entry.
            if (existing is not null)
            {
                if (existing.RequestedByUserId != requestedByUserId)
                {
                    throw new UnauthorizedAccessException("La solicitud pertenece a otra sesión.");
                }

                tx.Commit();
                return existing;
            }

            // A taken username does not throw: the request is stored as rejected with an error so
            // it still appears in the history, and the worker, which claims only pending rows,
            // leaves it alone.
            var exists = _users.GetByUsername(username) is not null;
            var status = exists ? "rejected" : "pending";
            var error = exists ? "Ya existe un usuario con ese nombre." : null;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // attempts starts at 0 and next_attempt_at at NULL, which makes a new pending row
                // due on the worker's next pass.
                command.CommandText = @"INSERT INTO user_requests(id, requested_by, requested_by_username, username, display_name,
    password_hash, role, quota_bytes, quota_unlimited, status, error, result_user_id,
    attempts, next_attempt_at, remote_address, correlation_id, created_at, updated_at)
VALUES ($id, $requestedBy, $requestedByName, $username, $displayName,
    $hash, $role, $quota, $unlimited, $status, $error, NULL,
    0, NULL, $remote, $correlation, $createdAt, $updatedAt)";
                command.Parameters.AddWithValue("$id", id.ToString());
                command.Parameters.AddWithValue("$requestedBy", requester.Id.ToString());
                command.Parameters.AddWithValue("$requestedByName", requester.Username);
                command.Parameters.AddWithValue("$username", username);
                command.Parameters.AddWithValue("$displayName", displayName);
                command.Parameters.AddWithValue("$hash", passwordHash);
                // Role is stored as a lowercase string; Map and ReadSecret read admin
                // case-insensitively and treat anything else as user.
                command.Parameters.AddWithValue("$role", role == UserRole.Admin ? "admin" : "user");
                command.Parameters.AddWithValue("$quota", quotaBytes);
                command.Parameters.AddWithValue("$unlimited", quotaUnlimited ? 1 : 0);
                command.Parameters.AddWithValue("$status", status);
                command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
                command.Parameters.AddWithValue("$remote", (object?)remoteAddress ?? DBNull.Value);
                command.Parameters.AddWithValue("$correlation", correlationId);
                command.Parameters.AddWithValue("$createdAt", now.Fmt());
                command.Parameters.AddWithValue("$updatedAt", now.Fmt());
                command.ExecuteNonQuery();
            }

            // The returned object is built from the inserted values rather than reread from the
            // table.
            tx.Commit();
            var request = new UserRequest
            {
                Id = id,
                RequestedByUserId = requester.Id,
                RequestedByUsername = requester.Username,
                Username = username,
                DisplayName = displayName,
                Role = role,
                QuotaBytes = quotaBytes,
                QuotaUnlimited = quotaUnlimited,
                Status = status,
                Error = error,
                Attempts = 0,
                RemoteAddress = remoteAddress,
                CorrelationId = correlationId,
                CreatedAt = now,
                UpdatedAt = now
            };

            // Logged after the commit, so the stored request stands even if logging throws; a
            // duplicate is logged as WARNING under request.validate, a queued request as INFO
            // under request.enqueue.
            _activity.Log(requester.Id,
                exists ? "user.request_rejected" : "user.request_received",
                exists
                    ? $"Solicitud de cuenta '{username}' rechazada: ya existe."
                    : $"Solicitud de cuenta '{username}' recibida desde la web.",
                remoteAddress,
                exists ? "WARNING" : "INFO",
                "users",
                exists ? "request.validate" : "request.enqueue",
                correlationId);

            return request;
        }

        /// <summary>
        /// Newest requests first, with rowid breaking ties on equal created_at. The limit is
        /// clamped to 1–500: 0 returns at most one row and 1000 at most 500. Rows are mapped
        /// without the password hash.
        /// </summary>
        public List<UserRequest> GetRecent(int limit = 100)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT id, requested_by, requested_by_username, username, display_name, role,
       quota_bytes, quota_unlimited, status, error, result_user_id, attempts,
       remote_address, correlation_id, created_at, updated_at
FROM user_requests
ORDER BY created_at DESC, rowid DESC
LIMIT $limit";
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
            using var reader = command.ExecuteReader();
            var requests = new List<UserRequest>();
            while (reader.Read())
            {
                requests.Add(Map(reader));
            }

            return requests;
        }

        /// <summary>
        /// Reads one request outside any transaction; null when the id is unknown.
        /// </summary>
        public UserRequest? GetById(Guid id)
        {
            using var connection = _database.Open();
            return ReadById(connection, null, id);
        }

        /// <summary>
        /// Runs one worker pass and returns how many claimed requests got an outcome recorded.
        /// Returns 0 without work when the write gate is sealed or another pass holds _gate.
        /// </summary>
        public async Task<int> ProcessPendingAsync(CancellationToken cancellationToken = default)
        {
            if (_writeGate.IsSealed)
            {
                return 0;
            }

            using var _ = _writeGate.BeginWrite("procesar solicitudes de cuenta");

            // A zero timeout makes this a try-acquire: overlapping passes return immediately
            // instead of queueing.
            if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }

            try
            {
                // Stale rows are recovered before due ids are selected, so a request abandoned
                // mid-processing is eligible in this same pass.
                ResetStaleProcessing();

                // At most 20 due requests per pass, oldest first; the rest wait for the next pass.
                var ids = GetDueIds(limit: 20);
                var processed = 0;
                foreach (var id in ids)
                {
                    // Cancellation is checked between requests; a request already in progress
                    // handles its own cancellation in ProcessOneAsync.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (await ProcessOneAsync(id, cancellationToken).ConfigureAwait(false))
                    {
                        processed++;
                    }
                }

                return processed;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Loops until cancelled, polling every PollInterval. A failed pass is logged and the loop
        /// continues, while cancellation from the pass or the delay ends the loop without throwing.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessPendingAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _activity.LogException(
                        ex,
                        component: "users",
                        operation: "request_worker",
                        level: "WARNING");
                }

                try
                {
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Claims, loads and settles one request. Returns false when the claim finds the row not
        /// pending or not yet due, or the row cannot be read, and true once an outcome is recorded.
        /// Authorization, argument and invalid-operation errors reject permanently; other
        /// exceptions go to retry with backoff.
        /// </summary>
        private async Task<bool> ProcessOneAsync(Guid id, CancellationToken cancellationToken)
        {
            var now = DateTimeOffset.UtcNow;
            using (var connection = _database.Open())
            using (var claim = connection.CreateCommand())
            {
                // This conditional UPDATE is the claim: only one caller can move a due pending row
                // to processing. Attempts is incremented before any work, so ReadSecret below sees
                // the new count, and clearing error drops the message from the previous retry.
                claim.CommandText = @"UPDATE user_requests
SET status = 'processing', attempts = attempts + 1, error = NULL, updated_at = $now
WHERE id = $id AND status = 'pending'
  AND (next_attempt_at IS NULL OR next_attempt_at <= $now)";
                claim.Parameters.AddWithValue("$id", id.ToString());
                claim.Parameters.AddWithValue("$now", now.Fmt());
                if (claim.ExecuteNonQuery() == 0)
                {
                    return false;
                }
            }

            // Read after the claim on a fresh connection, to get the password hash that Map does
            // not read.
            var request = ReadSecret(id);
            if (request is null)
            {
                return false;
            }

            // Rows without a stored correlation id fall back to the same hyphen-free form Create
            // uses.
            var correlationId = request.CorrelationId ?? request.Id.ToString("N");
            try
            {
                // The requester is rechecked at processing time, so requests from an admin demoted
                // or deactivated after filing are rejected.
                var admin = _users.GetById(request.RequestedByUserId);
                if (admin is null || !admin.IsAdmin || !admin.IsActive)
                {
                    Reject(request, "La cuenta administradora que originó la solicitud ya no está activa.", correlationId);
                    return true;
                }

                // An account already carrying the request's id is approved as the result, with no
                // second creation, when its username matches ignoring case; a different username
                // means the id is taken and the request is rejected.
                var existing = _users.GetById(request.Id);
                if (existing is not null)
                {
                    if (string.Equals(existing.Username, request.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        Approve(request, existing.Id, correlationId);
                        return true;
                    }

                    Reject(request, "El identificador de la solicitud ya está asociado a otra cuenta.", correlationId);
                    return true;
                }

                // Hands the requesting admin, the request id, the stored hash and the quota
                // settings to UserService to create the account.
                var created = await _users.CreateUserByAdminFromRequestAsync(
                    admin.Id,
                    request.Id,
                    request.Username,
                    request.DisplayName,
                    request.PasswordHash,
                    request.Role,
                    request.QuotaBytes,
                    request.QuotaUnlimited,
                    request.RemoteAddress,
                    correlationId).ConfigureAwait(false);
                Approve(request, created.Id, correlationId);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Authorization failures are rejected permanently and also logged with the
                // exception at WARNING.
                Reject(request, ex.Message, correlationId);
                _activity.LogException(ex, component: "users", operation: "request.approve",
                    userId: request.RequestedByUserId, remoteAddress: request.RemoteAddress, correlationId: correlationId,
                    level: "WARNING");
                return true;
            }
            catch (ArgumentException ex)
            {
                // Argument and invalid-operation errors are treated as permanent, so the row is
                // rejected without a retry.
                Reject(request, ex.Message, correlationId);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                Reject(request, ex.Message, correlationId);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation records a retry or rejection first so the row does not stay in
                // processing until the stale timeout, then rethrows to stop the pass.
                RetryOrReject(request, "Procesamiento cancelado.", null, correlationId);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is treated as transient and retried with backoff until
                // MaxAttempts.
                RetryOrReject(request, ex.Message, ex, correlationId);
                return true;
            }
        }

        /// <summary>
        /// SetStatus also clears error and next_attempt_at here, leaving only the resulting user
        /// id.
        /// </summary>
        private void Approve(RequestSecret request, Guid userId, string correlationId)
        {
            SetStatus(request.Id, "approved", null, resultUserId: userId);
            _activity.Log(request.RequestedByUserId, "user.request_approved",
                $"Solicitud aprobada: usuario '{request.Username}' creado.", request.RemoteAddress,
                "INFO", "users", "request.approve", correlationId);
        }

        /// <summary>
        /// Stores the reason as error; SetStatus also clears result_user_id and next_attempt_at.
        /// </summary>
        private void Reject(RequestSecret request, string error, string correlationId)
        {
            SetStatus(request.Id, "rejected", error);
            _activity.Log(request.RequestedByUserId, "user.request_rejected",
                $"Solicitud rechazada para '{request.Username}': {error}", request.RemoteAddress,
                "WARNING", "users", "request.reject", correlationId);
        }

        /// <summary>
        /// Attempts already includes the current claim, so a request reaching MaxAttempts is
        /// rejected with the attempt count in its error.
        /// </summary>
        private void RetryOrReject(RequestSecret request, string error, Exception? exception, string correlationId)
        {
            if (request.Attempts >= MaxAttempts)
            {
                SetStatus(request.Id, "rejected", $"No se pudo completar tras {request.Attempts} intento(s): {error}");
                _activity.Log(request.RequestedByUserId, "user.request_rejected",
                    $"Solicitud rechazada para '{request.Username}' tras {request.Attempts} intento(s): {error}",
                    request.RemoteAddress, "ERROR", "users",
                    "request.reject", correlationId);
                if (exception is not null)
                {
                    _activity.LogException(exception, component: "users",
                        operation: "request.process", userId: request.RequestedByUserId,
                        remoteAddress: request.RemoteAddress, correlationId: correlationId);
                }

                return;
            }

            // Delay is min(300, 5 × 2^attempts) seconds: attempt 1 waits 10 s, 2 waits 20 s, 3
            // waits 40 s, 4 waits 80 s.
            var delay = TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, request.Attempts)));
            var next = DateTimeOffset.UtcNow.Add(delay);
            SetStatus(request.Id, "pending", error, nextAttemptAt: next);
            _activity.Log(request.RequestedByUserId, "user.request_retry",
                $"Se reintentará la solicitud de '{request.Username}' en {delay.TotalSeconds:0} s: {error}",
                request.RemoteAddress, "WARNING", "users",
                "request.retry", correlationId);
            if (exception is not null)
            {
                _activity.LogException(exception, component: "users",
                    operation: "request.process", userId: request.RequestedByUserId,
                    remoteAddress: request.RemoteAddress, correlationId: correlationId,
                    level: "WARNING");
            }
        }

        /// <summary>
        /// Returns rows stuck in processing for over StaleProcessing to pending with
        /// next_attempt_at NULL, so they are due at once; attempts is left as is, so the
        /// interrupted claim still counts.
        /// </summary>
        private void ResetStaleProcessing()
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE user_requests
SET status = 'pending', error = 'Procesamiento interrumpido; se reintentará.',
    next_attempt_at = NULL, updated_at = $now
WHERE status = 'processing' AND updated_at < $cutoff";
            var now = DateTimeOffset.UtcNow;
            command.Parameters.AddWithValue("$now", now.Fmt());
            command.Parameters.AddWithValue("$cutoff", now.Subtract(StaleProcessing).Fmt());
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Selects due pending ids oldest first with the same conditions as the claim, which
        /// rechecks them because a row can change between this read and the UPDATE.
        /// </summary>
        private List<Guid> GetDueIds(int limit)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT id FROM user_requests
WHERE status = 'pending'
  AND (next_attempt_at IS NULL OR next_attempt_at <= $now)
ORDER BY created_at, rowid
LIMIT $limit";
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
            command.Parameters.AddWithValue("$limit", limit);
            using var reader = command.ExecuteReader();
            var ids = new List<Guid>();
            while (reader.Read())
            {
                // Ids whose text does not parse as a Guid are skipped instead of failing the pass.
                if (Guid.TryParse(reader.GetString(0), out var id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Overwrites status, error, result_user_id, next_attempt_at and updated_at together; any
        /// optional argument left out is written as NULL, so each call fully replaces the earlier
        /// outcome fields.
        /// </summary>
        private void SetStatus(
            Guid id,
            string status,
            string? error,
            Guid? resultUserId = null,
            DateTimeOffset? nextAttemptAt = null)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE user_requests
SET status = $status, error = $error, result_user_id = $resultId,
    next_attempt_at = $nextAttempt, updated_at = $now
WHERE id = $id";
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
            command.Parameters.AddWithValue("$resultId", (object?)resultUserId?.ToString() ?? DBNull.Value);
            command.Parameters.AddWithValue("$nextAttempt", (object?)nextAttemptAt?.Fmt() ?? DBNull.Value);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
            command.Parameters.AddWithValue("$id", id.ToString());
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The optional transaction lets Create read within its own transaction while GetById
        /// passes null.
        /// </summary>
        private UserRequest? ReadById(SqliteConnection connection, SqliteTransaction? transaction, Guid id)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT id, requested_by, requested_by_username, username, display_name, role,
       quota_bytes, quota_unlimited, status, error, result_user_id, attempts,
       remote_address, correlation_id, created_at, updated_at
FROM user_requests WHERE id = $id LIMIT 1";
            command.Parameters.AddWithValue("$id", id.ToString());
            using var reader = command.ExecuteReader();
            return reader.Read() ? Map(reader) : null;
        }

        /// <summary>
        /// Loads the fields needed to create the account, including the hash and the attempt count;
        /// null when the row is gone.
        /// </summary>
        private RequestSecret? ReadSecret(Guid id)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT id, requested_by, username, display_name, password_hash, role,
       quota_bytes, quota_unlimited, remote_address, correlation_id, attempts
FROM user_requests WHERE id = $id LIMIT 1";
            command.Parameters.AddWithValue("$id", id.ToString());
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return new RequestSecret
            {
                Id = Guid.Parse(reader.GetString("id")),
                RequestedByUserId = Guid.Parse(reader.GetString("requested_by")),
                Username = reader.GetString("username"),
                DisplayName = reader.GetString("display_name"),
                PasswordHash = reader.GetString("password_hash"),
                Role = string.Equals(reader.GetString("role"), "admin", StringComparison.OrdinalIgnoreCase)
                    ? UserRole.Admin
                    : UserRole.User,
                QuotaBytes = reader.GetInt64("quota_bytes"),
                QuotaUnlimited = reader.GetBool("quota_unlimited"),
                RemoteAddress = reader.GetNullableString("remote_address"),
                CorrelationId = reader.GetNullableString("correlation_id"),
                Attempts = Convert.ToInt32(reader.GetInt64("attempts"))
            };
        }

        /// <summary>
        /// Builds a UserRequest from the shared column list; a NULL or unparseable result_user_id
        /// becomes null.
        /// </summary>
        private static UserRequest Map(SqliteDataReader reader) => new()
        {
            Id = Guid.Parse(reader.GetString("id")),
            RequestedByUserId = Guid.Parse(reader.GetString("requested_by")),
            RequestedByUsername = reader.GetString("requested_by_username"),
            Username = reader.GetString("username"),
            DisplayName = reader.GetString("display_name"),
            Role = string.Equals(reader.GetString("role"), "admin", StringComparison.OrdinalIgnoreCase)
                ? UserRole.Admin
                : UserRole.User,
            QuotaBytes = reader.GetInt64("quota_bytes"),
            QuotaUnlimited = reader.GetBool("quota_unlimited"),
            Status = reader.GetString("status"),
            Error = reader.GetNullableString("error"),
            ResultUserId = Guid.TryParse(reader.GetNullableString("result_user_id"), out var resultId)
                ? resultId
                : null,
            Attempts = Convert.ToInt32(reader.GetInt64("attempts")),
            RemoteAddress = reader.GetNullableString("remote_address"),
            CorrelationId = reader.GetNullableString("correlation_id"),
            CreatedAt = reader.GetDateTimeOffset("created_at"),
            UpdatedAt = reader.GetDateTimeOffset("updated_at")
        };

        /// <summary>
        /// Carries a claimed request with the password hash and attempt count that ProcessOneAsync
        /// needs, fields that Map does not read.
        /// </summary>
        private sealed class RequestSecret
        {
            public Guid Id { get; init; }
            public Guid RequestedByUserId { get; init; }
            public string Username { get; init; } = string.Empty;
            public string DisplayName { get; init; } = string.Empty;
            public string PasswordHash { get; init; } = string.Empty;
            public UserRole Role { get; init; }
            public long QuotaBytes { get; init; }
            public bool QuotaUnlimited { get; init; }
            public string? RemoteAddress { get; init; }
            public string? CorrelationId { get; init; }
            public int Attempts { get; init; }
        }
    }
}
