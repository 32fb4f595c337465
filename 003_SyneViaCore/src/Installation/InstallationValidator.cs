using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Installation;

public static class InstallationValidator
{
    public const int ExpectedUserVersion = 11;
    public const int MinimumUpgradableUserVersion = 10;

    /// <summary>
    /// The bounds are inclusive: with 10 and 11, versions 10 and 11 pass, while 9 and 12 fail.
    /// </summary>
    public static bool IsSupportedUserVersion(int version) =>
        version >= MinimumUpgradableUserVersion && version <= ExpectedUserVersion;

    public sealed record ValidationResult(
        bool IsValid,
        bool HasAdminUser,
        bool SetupCompleted,
        string? StorageRoot,
        int UserVersion,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Errors
    )
    {
        public static ValidationResult Valid(bool hasAdmin, bool setupCompleted, string? storageRoot, int userVersion) =>
            new(true, hasAdmin, setupCompleted, storageRoot, userVersion, Array.Empty<string>(), Array.Empty<string>());

        /// <summary>
        /// An invalid result reports no admin, no setup, no storage root and UserVersion 0, so
        /// these fields say nothing about the real database.
        /// </summary>
        public static ValidationResult Invalid(params string[] errors) =>
            new(false, false, false, null, 0, Array.Empty<string>(), errors);

        /// <summary>
        /// The given warnings replace any the base result already had rather than being appended.
        /// </summary>
        public static ValidationResult WithWarnings(ValidationResult baseResult, params string[] warnings) =>
            baseResult with { Warnings = warnings };
    }

    public static ValidationResult ValidateDatabase(string dataDirectory)
    {
        var dbPath = Path.Combine(dataDirectory, "iris.db");
        if (!File.Exists(dbPath))
        {
            return ValidationResult.Invalid("Base de datos no encontrada: iris.db");
        }

        var warnings = new List<string>();
        var errors = new List<string>();

        try
        {
            // Read-only mode keeps the check from writing to the file, and with pooling off,
            // disposing the connection really closes it and releases the file.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            }.ToString());

            using (connection)
            {
                connection.Open();

                // The version is checked first so that a database on an unsupported schema returns
                // before the queries run against tables that may be shaped differently.
                var userVersion = GetUserVersion(connection);
                if (!IsSupportedUserVersion(userVersion))
                {
                    errors.Add($"Versión de esquema inesperada: {userVersion} (esperado {MinimumUpgradableUserVersion}-{ExpectedUserVersion})");
                    return ValidationResult.Invalid(errors.ToArray());
                }

                var hasAdmin = HasAdminUser(connection);
                var setupCompleted = GetSetupCompleted(connection);
                var storageRoot = GetStorageRoot(connection);

                // Nothing is added to errors after the version check, so a database that reaches
                // this point is always valid and these three gaps only produce warnings.
                if (!hasAdmin) warnings.Add("No hay usuario administrador activo en la base de datos");
                if (!setupCompleted) warnings.Add("SetupCompleted = false en settings");
                if (string.IsNullOrWhiteSpace(storageRoot)) warnings.Add("StorageRoot vacío en settings");

                return new ValidationResult(
                    errors.Count == 0,
                    hasAdmin,
                    setupCompleted,
                    storageRoot,
                    userVersion,
                    warnings,
                    errors
                );
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 14 || ex.SqliteErrorCode == 26)
        {
            // SQLite codes 14 and 26 mean the file could not be opened or is not a database.
            // Anything else, such as a missing users or settings table, falls to the general
            // handler below.
            return ValidationResult.Invalid($"Base de datos corrupta o no es SQLite válida: {ex.Message}");
        }
        catch (Exception ex)
        {
            return ValidationResult.Invalid($"Error leyendo base de datos: {ex.Message}");
        }
    }

    private static int GetUserVersion(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static bool HasAdminUser(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Only admins with is_active = 1 count, so a database whose admins are all deactivated
        // reports no admin.
        cmd.CommandText = "SELECT COUNT(*) FROM users WHERE role = 'admin' AND is_active = 1";
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    private static bool GetSetupCompleted(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = 'setup.completed'";
        var scalar = cmd.ExecuteScalar();
        // A missing row counts as not completed. Only "true" in any letter case or "1" counts as
        // completed, so a value like "yes" reads as false.
        if (scalar is null) return false;
        return string.Equals(scalar.ToString(), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(scalar.ToString(), "1", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetStorageRoot(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = 'storage.root'";
        var scalar = cmd.ExecuteScalar();
        // A missing row gives null, while a stored empty string passes through and still triggers
        // the empty StorageRoot warning.
        return scalar?.ToString();
    }
}
