/*
 * Stores application settings as string key/value rows in the settings table, and answers Get from
 * an in-memory dictionary that is loaded when the service is constructed. Each write goes to the
 * database first and then updates the dictionary under a lock, so reads never touch the database.
 * Typed getters parse the stored text with invariant culture and fall back to a default when the
 * key is missing or cannot be parsed. Typed setters format with the same culture, so values
 * round-trip. Setting a null or empty string deletes the row instead of storing it, and properties
 * add defaults, clamping, trimming and optional secret protection on top.
 */
using System.Globalization;
using SyneVia.Core.Data;
using SyneVia.Core.Platform;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>
/// Configuracion key/value persistida en la tabla settings. Cada cambio escribe
/// a la BD y actualiza la cache en memoria.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// Each Key constant is the exact value stored in the key column. The cache compares keys
    /// ignoring case, so two keys that differ only in case share one cache entry.
    /// </summary>
    public const string KeyStorageRoot = "storage.root";
    public const string KeyServerPort = "lan.port";
    public const string KeyServerHttpsPort = "lan.https_port";
    public const string KeyServerEnabled = "lan.enabled";
    public const string KeyServerName = "lan.name";
    public const string KeyTheme = "app.theme";
    public const string KeyStartWithWindows = "app.start_with_windows";
    public const string KeyStartClientWithWindows = "app.start_client_with_windows";
    public const string KeyTrashDays = "trash.retention_days";
    public const string KeyUploadConcurrency = "uploads.concurrency";
    public const string KeyThumbnails = "thumbnails.enabled";
    public const string KeyAutoBackupEnabled = "backup.auto.enabled";
    public const string KeyAutoBackupHours = "backup.auto.interval_hours";
    public const string KeyAutoBackupDestination = "backup.auto.destination";
    public const string KeyAutoBackupIncludeFiles = "backup.auto.include_files";
    public const string KeyAutoBackupFileTypes = "backup.auto.file_types";
    public const string KeyAutoBackupLastRun = "backup.auto.last_run";
    public const string KeyAutoBackupLastFailure = "backup.auto.last_failure";
    public const string KeyAutoBackupFailureCount = "backup.auto.failure_count";
    public const string KeyAutoBackupLastError = "backup.auto.last_error";
    public const string KeySetupCompleted = "setup.completed";
    public const string KeyInternalDataDirectory = "app.internal_data_directory";
    public const string KeyLanRestrictLocal = "lan.restrict_local";
    public const string KeyLanAllowInternet = "lan.allow_internet";
    /// <summary>Respaldos antiguos a conservar del automatico (el mas reciente siempre se conserva).</summary>
    public const string KeyBackupRetention = "backup.retention_count";
    /// <summary>Usuario recordado en el formulario de inicio de sesion.</summary>
    public const string KeyRememberedUsername = "login.remembered_username";
    /// <summary>Ultima preferencia de "mantener sesion iniciada"; la aplica el cliente al arrancar.</summary>
    public const string KeyKeepSessionPreferred = "login.keep_session_preferred";
    /// <summary>Al cerrar la ventana, IRIS se oculta en la bandeja en vez de terminar.</summary>
    public const string KeyCloseToTray = "app.close_to_tray";
    /// <summary>Ya se mostro al usuario el aviso de que IRIS sigue en la bandeja.</summary>
    public const string KeyTrayHintShown = "app.tray_hint_shown";
    /// <summary>
    /// This is a per-user prefix: the full key appends the user id in "N" format, which is 32 hex
    /// digits without hyphens, giving one row per user.
    /// </summary>
    public const string KeyVolumePrefix = "player.volume.";
    public const string KeyMutedPrefix = "player.muted.";
    /// <summary>Servidor SMTP para enviar códigos de verificación (registro y recuperación).</summary>
    public const string KeySmtpHost = "auth.smtp.host";
    public const string KeySmtpPort = "auth.smtp.port";
    /// <summary>"starttls" (587 por defecto), "ssl" (implícito, 465) o "none".</summary>
    public const string KeySmtpSecurity = "auth.smtp.security";
    public const string KeySmtpUsername = "auth.smtp.username";
    /// <summary>Contraseña SMTP protegida con DPAPI.</summary>
    public const string KeySmtpPasswordProtected = "auth.smtp.password_protected";
    public const string KeyMailFromAddress = "auth.mail.from";
    public const string KeyMailFromName = "auth.mail.from_name";
    /// <summary>Clave HMAC de los códigos de verificación (protegida con DPAPI).</summary>
    public const string KeyAuthCodeKeyProtected = "auth.code.key_protected";
    /// <summary>Obligar a confirmar el correo al crear o modificar cuentas.</summary>
    public const string KeyEmailVerificationEnabled = "auth.email_verification.enabled";

    private readonly Database _database;
    /// <summary>
    /// This field is optional. When it is null, SetProtected and GetUnprotected store and return
    /// the text unchanged.
    /// </summary>
    private readonly ISecretProtector? _secretProtector;
    /// <summary>
    /// The cache mirrors the table and uses case-insensitive keys. Only Reload, Set and Remove
    /// change it, and each does so while holding _gate.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lock guards only _cache; all database calls run outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes each database write or reload together with its cache update.
    /// </summary>
    private readonly object _writeGate = new();

    public SettingsService(Database database, ISecretProtector? secretProtector = null)
    {
        _database = database;
        _secretProtector = secretProtector;
        // The cache is filled before any getter can run, so a database failure here is thrown from
        // the constructor.
        Reload();
    }

    /// <summary>
    /// Rebuilds the cache from the table. Any cached entry whose row no longer exists in the
    /// database is dropped.
    /// </summary>
    public void Reload()
    {
        lock (_writeGate)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT key, value FROM settings";
            using var reader = command.ExecuteReader();
            // The cache is cleared and refilled inside one lock, so a concurrent Get waits and never
            // sees a half-filled dictionary.
            lock (_gate)
            {
                _cache.Clear();
                while (reader.Read())
                {
                    _cache[reader.GetString(0)] = reader.GetString(1);
                }
            }
        }
    }

    /// <summary>
    /// Returns defaultValue only when the key is absent; a stored value is returned exactly as
    /// cached.
    /// </summary>
    public string? Get(string key, string? defaultValue = null)
    {
        lock (_gate)
        {
            return _cache.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException, naming the key, when no value is stored for it.
    /// </summary>
    public string GetRequired(string key) =>
        Get(key) ?? throw new InvalidOperationException($"Falta la configuracion '{key}'.");

    /// <summary>
    /// A missing key and text that is not an invariant integer, such as "12.5" or "abc", both yield
    /// defaultValue.
    /// </summary>
    public int GetInt(string key, int defaultValue) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    public long GetLong(string key, long defaultValue) =>
        long.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    /// <summary>
    /// bool.TryParse accepts "True" or "False" in any letter case, which matches what Set(string,
    /// bool) writes.
    /// </summary>
    public bool GetBool(string key, bool defaultValue) =>
        bool.TryParse(Get(key), out var value) ? value : defaultValue;

    public void Set(string key, string? value)
    {
        // Null or empty means no setting, so the row is deleted and later reads fall back to
        // defaults. Whitespace-only text is not caught here; properties that need that check trim
        // or test for whitespace before calling Set.
        if (string.IsNullOrEmpty(value))
        {
            Remove(key);
            return;
        }

        lock (_writeGate)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            // The upsert keeps a single row per key, replacing the value when the key already exists.
            command.CommandText = """
                INSERT INTO settings(key, value) VALUES ($key, $value)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
            // The cache is updated only after the database write returns. If the write throws, the
            // cache keeps its previous value.
            lock (_gate)
            {
                _cache[key] = value;
            }
        }
    }

    /// <summary>
    /// Invariant formatting matches the invariant parsing in GetInt and GetLong, so for example
    /// 1500 is stored as "1500" with no group separators.
    /// </summary>
    public void Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    public void Set(string key, long value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Writes "True" or "False", which GetBool parses back.
    /// </summary>
    public void Set(string key, bool value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Removing a key that does not exist is harmless: the DELETE affects no rows and
    /// Dictionary.Remove simply returns false.
    /// </summary>
    public void Remove(string key)
    {
        lock (_writeGate)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM settings WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            command.ExecuteNonQuery();
            lock (_gate)
            {
                _cache.Remove(key);
            }
        }
    }

    /// <summary>Guarda un secreto cifrado con DPAPI (contraseñas, claves).</summary>
    public void SetProtected(string key, string plainText)
    {
        // Without a protector, the plain text is stored unchanged under the key.
        var stored = _secretProtector?.Protect(plainText) ?? plainText;
        Set(key, stored);
    }

    /// <summary>Recupera un secreto guardado por <see cref="SetProtected"/>.</summary>
    public string? GetUnprotected(string key)
    {
        var stored = Get(key);
        if (stored is null)
        {
            return null;
        }

        // Mirrors SetProtected: when no protector is set, the stored text is returned as is.
        return _secretProtector?.Unprotect(stored) ?? stored;
    }

    public string StorageRoot
    {
        get => Get(KeyStorageRoot, string.Empty)!;
        // Blank or whitespace input deletes the key, after which the getter returns an empty
        // string.
        set => Set(KeyStorageRoot, string.IsNullOrWhiteSpace(value) ? null : value);
    }

    public int ServerPort
    {
        get => GetInt(KeyServerPort, 8080);
        set => Set(KeyServerPort, value);
    }

    public int ServerHttpsPort
    {
        // The port is clamped both when read and when written, so a stored 80 reads back as 1024
        // and a stored 70000 as 65535.
        get => Math.Clamp(GetInt(KeyServerHttpsPort, 8443), 1024, 65535);
        set => Set(KeyServerHttpsPort, Math.Clamp(value, 1024, 65535));
    }

    public bool AllowInternetAccess
    {
        get => GetBool(KeyLanAllowInternet, false);
        set => Set(KeyLanAllowInternet, value);
    }

    public bool ServerEnabled
    {
        get => GetBool(KeyServerEnabled, false);
        set => Set(KeyServerEnabled, value);
    }

    public string ServerName
    {
        get => Get(KeyServerName, "SYNEVIA")!;
        set => Set(KeyServerName, value);
    }

    public string Theme
    {
        get => Get(KeyTheme, "Dark")!;
        set => Set(KeyTheme, value);
    }

    public bool StartWithWindows
    {
        get => GetBool(KeyStartWithWindows, false);
        set => Set(KeyStartWithWindows, value);
    }

    /// <summary>IRIS Client arranca junto con Windows (minimizado a la bandeja). Activado por defecto.</summary>
    public bool StartClientWithWindows
    {
        get => GetBool(KeyStartClientWithWindows, true);
        set => Set(KeyStartClientWithWindows, value);
    }

    public int TrashRetentionDays
    {
        get => Math.Clamp(GetInt(KeyTrashDays, 30), 0, 3650);
        set => Set(KeyTrashDays, Math.Clamp(value, 0, 3650));
    }

    public int UploadConcurrency
    {
        // Zero or less is normalized to 0, and larger values are capped at 1000; for example, 5000
        // becomes 1000.
        get => NormalizeConcurrency(GetInt(KeyUploadConcurrency, 3));
        set => Set(KeyUploadConcurrency, NormalizeConcurrency(value));
    }

    /// <summary>0 = matching destination device hint; >0 = explicit worker limit.</summary>
    private static int NormalizeConcurrency(int value) => value <= 0 ? 0 : Math.Min(value, 1000);

    public bool ThumbnailsEnabled
    {
        get => GetBool(KeyThumbnails, true);
        set => Set(KeyThumbnails, value);
    }

    public bool AutoBackupEnabled
    {
        get => GetBool(KeyAutoBackupEnabled, false);
        set
        {
            // Failures are cleared only on a change from false to true; setting true while already
            // true keeps the existing count. The clearing happens before the flag is written.
            if (value && !AutoBackupEnabled)
            {
                // Reactivar empieza una cuenta nueva: los fallos viejos no deben
                // disparar avisos.
                ClearAutoBackupFailures();
            }

            Set(KeyAutoBackupEnabled, value);
        }
    }

    public int AutoBackupIntervalHours
    {
        get => Math.Clamp(GetInt(KeyAutoBackupHours, 24), 1, 720);
        set => Set(KeyAutoBackupHours, Math.Clamp(value, 1, 720));
    }

    /// <summary>
    /// Destino del respaldo automatico; vacio si no se ha configurado.
    /// </summary>
    public string AutoBackupDestination
    {
        get => Get(KeyAutoBackupDestination, string.Empty)!;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? null : value;
            // The old and new destinations are compared ignoring case, with null treated as empty.
            // Changing "D:\Backups" to "d:\backups" keeps the failure record, while clearing the
            // destination or choosing a different one resets it.
            if (!string.Equals(clean ?? string.Empty, AutoBackupDestination,
                StringComparison.OrdinalIgnoreCase))
            {
                // Otro destino es otro respaldo; los fallos del anterior no valen.
                ClearAutoBackupFailures();
            }

            Set(KeyAutoBackupDestination, clean);
        }
    }

    public bool AutoBackupIncludeFiles
    {
        get => GetBool(KeyAutoBackupIncludeFiles, false);
        set => Set(KeyAutoBackupIncludeFiles, value);
    }

    public HashSet<string> AutoBackupFileTypes
    {
        // Parsing and serializing are delegated to FileTypeFilter. Edits to the returned set are
        // persisted only by assigning a set back to this property.
        get => FileTypeFilter.Parse(Get(KeyAutoBackupFileTypes));
        set => Set(KeyAutoBackupFileTypes, FileTypeFilter.Serialize(value));
    }

    public DateTimeOffset? AutoBackupLastRun
    {
        // Missing or unparsable text yields null. RoundtripKind keeps the offset that the "O"
        // format wrote.
        get => DateTimeOffset.TryParse(Get(KeyAutoBackupLastRun), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
        // The time is stored as UTC in round-trip "O" format, and assigning null deletes the key.
        set => Set(KeyAutoBackupLastRun, value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    }

    public DateTimeOffset? AutoBackupLastFailure
    {
        get => DateTimeOffset.TryParse(Get(KeyAutoBackupLastFailure), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
        set => Set(KeyAutoBackupLastFailure,
            value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>Numero de intentos fallidos seguidos.</summary>
    public int AutoBackupFailureCount
    {
        // A stored negative value reads back as 0.
        get => Math.Max(0, GetInt(KeyAutoBackupFailureCount, 0));
        // A count of zero or less removes the key instead of storing "0".
        set => Set(KeyAutoBackupFailureCount,
            value <= 0 ? null : value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Mensaje del ultimo fallo; solo es valido si AutoBackupLastFailure
    /// es mas reciente que AutoBackupLastRun.</summary>
    public string? AutoBackupLastError
    {
        get => Get(KeyAutoBackupLastError, null);
        // Blank messages delete the key. Longer messages keep only their first 500 characters.
        set => Set(KeyAutoBackupLastError,
            string.IsNullOrWhiteSpace(value) ? null :
            value.Length <= 500 ? value : value[..500]);
    }

    /// <summary>Da por buenos los fallos registrados (el usuario los vio y renuncio).</summary>
    public void ClearAutoBackupFailures()
    {
        // Removes the three failure keys in three separate database calls and leaves the last-run
        // time untouched.
        Remove(KeyAutoBackupLastFailure);
        Remove(KeyAutoBackupFailureCount);
        Remove(KeyAutoBackupLastError);
    }

    /// <summary>Verdadero cuando la configuracion ya paso por el asistente del servicio.</summary>
    public bool SetupCompleted
    {
        get => GetBool(KeySetupCompleted, false);
        set => Set(KeySetupCompleted, value);
    }

    /// <summary>Respaldos antiguos a conservar (1-100). El mas reciente siempre se conserva.</summary>
    public int AutoBackupRetention
    {
        // The value is clamped to 1–100 on both read and write, with a default of 10.
        get => Math.Clamp(GetInt(KeyBackupRetention, 10), 1, 100);
        set => Set(KeyBackupRetention, Math.Clamp(value, 1, 100));
    }

    public string? RememberedUsername
    {
        get => Get(KeyRememberedUsername, null);
        // The name is stored trimmed, and blank input deletes the key, so the getter returns null.
        set => Set(KeyRememberedUsername,
            string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public bool KeepSessionPreferred
    {
        get => GetBool(KeyKeepSessionPreferred, false);
        set => Set(KeyKeepSessionPreferred, value);
    }

    /// <summary>Con cierre-a-bandeja IRIS sigue sirviendo archivos al cerrar su ventana.</summary>
    public bool CloseToTray
    {
        get => GetBool(KeyCloseToTray, true);
        set => Set(KeyCloseToTray, value);
    }

    public bool TrayHintShown
    {
        get => GetBool(KeyTrayHintShown, false);
        set => Set(KeyTrayHintShown, value);
    }

    /// <summary>Si está activo, el registro de nuevas cuentas exige verificar el correo.</summary>
    public bool EmailVerificationEnabled
    {
        get => GetBool(KeyEmailVerificationEnabled, false);
        set => Set(KeyEmailVerificationEnabled, value);
    }

    public string SmtpHost
    {
        get => Get(KeySmtpHost, string.Empty)!;
        set => Set(KeySmtpHost, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public int SmtpPort
    {
        get => Math.Clamp(GetInt(KeySmtpPort, 587), 1, 65535);
        set => Set(KeySmtpPort, Math.Clamp(value, 1, 65535));
    }

    public string SmtpSecurity
    {
        get
        {
            var value = Get(KeySmtpSecurity, "starttls")!;
            // Only the three exact lower-case values are kept. Anything else, including "SSL"
            // written in another case, reads and writes as "starttls".
            return value is "starttls" or "ssl" or "none" ? value : "starttls";
        }
        set => Set(KeySmtpSecurity, value is "starttls" or "ssl" or "none" ? value : "starttls");
    }

    public string SmtpUsername
    {
        get => Get(KeySmtpUsername, string.Empty)!;
        set => Set(KeySmtpUsername, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string MailFromAddress
    {
        get => Get(KeyMailFromAddress, string.Empty)!;
        set => Set(KeyMailFromAddress, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string MailFromName
    {
        get => Get(KeyMailFromName, "SYNEVIA")!;
        // A blank name stores the default text instead of deleting the key.
        set => Set(KeyMailFromName, string.IsNullOrWhiteSpace(value) ? "SYNEVIA" : value.Trim());
    }

    /// <summary>
    /// Defaults to 80 and is clamped to 0–100, with each user id getting its own row.
    /// </summary>
    public int GetPlayerVolume(Guid userId) =>
        Math.Clamp(GetInt(KeyVolumePrefix + userId.ToString("N"), 80), 0, 100);

    public void SetPlayerVolume(Guid userId, int volume) =>
        Set(KeyVolumePrefix + userId.ToString("N"), Math.Clamp(volume, 0, 100));

    public bool GetPlayerMuted(Guid userId) =>
        GetBool(KeyMutedPrefix + userId.ToString("N"), false);

    public void SetPlayerMuted(Guid userId, bool muted) =>
        Set(KeyMutedPrefix + userId.ToString("N"), muted);
}
