/*
 * Checks, before iris.db is opened, that a folder really accepts SQLite writes in WAL mode: it
 * creates a throwaway database there, writes and reads a row back, and deletes the file and its
 * sidecars. Folders on drives that cannot hold WAL (shared memory) or are read-only fail here with
 * a message for the user instead of failing later inside the Core.
 */
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Data;

public sealed record DatabaseWriteProbeResult(bool IsValid, string Message);

public static class DatabaseWriteProbe
{
    public static DatabaseWriteProbeResult Probe(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return new(false, "No se indicó la carpeta de datos internos.");
        var fullPath = Path.GetFullPath(directory);
        if (!Directory.Exists(fullPath))
            return new(false, $"La carpeta de datos internos no existe: {fullPath}");

        var probePath = Path.Combine(fullPath, $".iris-write-probe-{Guid.NewGuid():N}.db");
        try
        {
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = probePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA journal_mode = WAL;";
                var mode = Convert.ToString(command.ExecuteScalar());
                if (!string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
                    return new(false, $"La carpeta de datos internos no admite el modo de escritura de la base de datos (WAL): {fullPath}");
                command.CommandText = "CREATE TABLE probe(value TEXT NOT NULL); INSERT INTO probe(value) VALUES ($value); SELECT value FROM probe;";
                command.Parameters.AddWithValue("$value", "ok");
                if (!string.Equals(Convert.ToString(command.ExecuteScalar()), "ok", StringComparison.Ordinal))
                    return new(false, $"La base de datos de prueba no devolvió lo escrito en {fullPath}.");
            }
            return new(true, "La carpeta de datos internos admite la base de datos.");
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return new(false, $"No se puede escribir la base de datos en {fullPath}: {ex.Message}");
        }
        finally
        {
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                try { File.Delete(probePath + suffix); } catch { }
            }
        }
    }
}
