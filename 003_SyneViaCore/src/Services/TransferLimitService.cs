/*
 * Keeps each user's administrator-set cap on simultaneous transfers in the user_transfer_limits
 * table and counts live transfers per user in memory. GetLimit reads and normalizes the stored
 * value, and SetLimit upserts the value and then writes an activity entry. TryAcquire compares the
 * in-memory count with GetLimit and hands back a Lease whose Dispose lowers the count once.
 * Effective merges a client preference with the server cap, with 0 meaning no limit on either
 * side. One lock guards the per-user counter dictionary.
 */
using System.Collections.Generic;
using System.Globalization;
using SyneVia.Core.Data;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>
/// Límite de transferencias <b>simultáneas</b> por usuario, fijado por el administrador.
///
/// 0 significa sin límite (comportamiento anterior). El límite real de cada transferencia es el
/// más estricto de los dos: la preferencia del cliente y el de su cuenta.
/// </summary>
public sealed class TransferLimitService
{
    /// <summary>
    /// Zero means no cap, and Normalize also turns any negative value into this.
    /// </summary>
    public const int Unlimited = 0;
    public const int MaxValue = 1000;

    /// <summary>
    /// Valores que ofrece el panel. "Sin límite" es 0; el resto son hitos sensatos de simultaneidad.
    /// </summary>
    public static readonly IReadOnlyList<int> Options = [1, 3, 5, 10, 25, 50, 100];
    private readonly Database _database;
    private readonly ActivityService _activity;
    /// <summary>
    /// Live transfer count per user; an entry is removed when its count would drop to zero, so a
    /// missing key means zero.
    /// </summary>
    private readonly Dictionary<Guid, int> _inFlight = new();
    private readonly object _gate = new();

    public TransferLimitService(Database database, ActivityService activity)
    {
        _database = database;
        _activity = activity;
    }

    public int GetLimit(Guid userId)
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT max_parallel FROM user_transfer_limits WHERE user_id = $id";
        cmd.Parameters.AddWithValue("$id", userId.ToString());
        var scalar = cmd.ExecuteScalar();
        // A missing row or a NULL column gives Unlimited; a stored value is normalized, so 0 or a
        // negative value becomes Unlimited and 5000 becomes 1000.
        return scalar is null or DBNull ? Unlimited : Normalize(Convert.ToInt32(scalar, CultureInfo.InvariantCulture));
    }

    public void SetLimit(Guid? actorId, Guid userId, string username, int maxParallel)
    {
        // 0 passes this check and is stored as Unlimited, and anything written here already lies
        // within 0 to MaxValue.
        if (maxParallel < 0 || maxParallel > MaxValue)
            throw new ArgumentOutOfRangeException(nameof(maxParallel), $"El límite debe estar entre 1 y {MaxValue}, o ser «Sin límite».");

        using (var connection = _database.Open())
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT INTO user_transfer_limits (user_id, max_parallel, updated_at, updated_by)
                VALUES ($id, $max, $at, $by)
                ON CONFLICT(user_id) DO UPDATE SET
                    max_parallel = excluded.max_parallel,
                    updated_at = excluded.updated_at,
                    updated_by = excluded.updated_by
                """;
            cmd.Parameters.AddWithValue("$id", userId.ToString());
            cmd.Parameters.AddWithValue("$max", maxParallel);
            cmd.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$by", (object?)actorId?.ToString() ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // The activity entry is written only after the upsert has run, once the connection is
        // closed.
        _activity.Log(actorId, "transfers.limit",
            $"Transferencias simultáneas de {username}: {Describe(maxParallel)}.");
    }

    /// <summary>
    /// Reserva un hueco en el tope si queda alguno libre; de lo contrario devuelve null.
    /// </summary>
    public IDisposable? TryAcquire(Guid userId)
    {
        // The limit is read from the database before taking the lock, so the query does not run
        // while the lock is held.
        var limit = GetLimit(userId);
        lock (_gate)
        {
            _inFlight.TryGetValue(userId, out var current);
            // With limit 3 and 3 in flight this returns null; with limit 0 the check is skipped
            // and a slot is always granted.
            if (limit > 0 && current >= limit) return null;
            _inFlight[userId] = current + 1;
        }
        return new Lease(this, userId);
    }

    /// <summary>Cuántas transferencias activas tiene el usuario ahora mismo.</summary>
    public int InFlight(Guid userId)
    {
        lock (_gate)
        {
            return _inFlight.TryGetValue(userId, out var count) ? count : 0;
        }
    }

    public static int Effective(int clientChoice, int serverLimit)
    {
        clientChoice = Normalize(clientChoice);
        serverLimit = Normalize(serverLimit);
        // Example: client 0 and server 3 gives 3, client 5 and server 3 gives 3, and client 2000
        // and server 0 gives 1000 after normalization.
        if (clientChoice == Unlimited) return serverLimit;
        if (serverLimit == Unlimited) return clientChoice;
        return Math.Min(clientChoice, serverLimit);
    }

    public static string Describe(int maxParallel) =>
        Normalize(maxParallel) == Unlimited ? "sin límite" : $"{maxParallel} a la vez";

    private static int Normalize(int value) => value <= Unlimited ? Unlimited : Math.Min(value, MaxValue);

    private void Release(Guid userId)
    {
        lock (_gate)
        {
            if (!_inFlight.TryGetValue(userId, out var current)) return;
            // Unknown users are ignored, and a count of 1 removes the key instead of leaving a
            // zero entry.
            if (current <= 1) _inFlight.Remove(userId);
            else _inFlight[userId] = current - 1;
        }
    }

    private sealed class Lease : IDisposable
    {
        private TransferLimitService? _owner;
        private Guid _userId;
        /// <summary>
        /// Dispose switches this from 0 to 1 with an atomic exchange, so concurrent Dispose calls
        /// cannot both release.
        /// </summary>
        private int _released;

        public Lease(TransferLimitService owner, Guid userId)
        {
            _owner = owner;
            _userId = userId;
        }

        public void Dispose()
        {
            // Dispose puede llamarse varias veces; sólo la primera suelta el hueco.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _owner!.Release(_userId);
            }
        }
    }
}
