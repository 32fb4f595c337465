/*
 * Connects the storage app to the bot in three ways. It works out which bot folder to run and
 * where that bot's data lives. It keeps per-account access and service flags in the
 * iris_bot_access table. It builds the headers that carry an account's identity to the bot. The
 * folder choice comes from settings: the bundled copy wins unless the custom flag is "1", and
 * BotDirectory, HomeDirectory and DataPath are recomputed on each read, so the secret store and
 * migration see changes at once. Old data is copied once from the chosen folder, after which
 * PendingMigrationSource returns null, and panel tickets live only in memory.
 */
namespace SyneVia.Core.Services.IrisBot;

/// <summary>
/// Puente entre SyneVia y el Iris Bot: dónde está el bot, quién puede usar cada
/// servicio y con qué identidad se le habla.
/// </summary>
public sealed class IrisBotService
{
    /// <summary>
    /// Setting that holds the full path of a hand-chosen folder; it stays set after UseBundled,
    /// which lets PendingMigrationSource use it as the source of old data.
    /// </summary>
    public const string KeyDirectory = "irisbot.dir";
    /// <summary>
    /// Setting whose value "1" makes the chosen folder win over the bundled copy; any other value,
    /// or none, leaves the bundled copy in use.
    /// </summary>
    public const string KeyUseCustomDirectory = "irisbot.custom";
    public const string KeyPanelUrl = "irisbot.panel_url";
    public const string KeyControlUrl = "irisbot.control_url";
    /// <summary>
    /// Fallback addresses that LoopbackSetting returns whenever the stored value is not an absolute
    /// loopback URI.
    /// </summary>
    public const string DefaultPanelUrl = "http://127.0.0.1:5000";
    public const string DefaultControlUrl = "http://127.0.0.1:5001";
    /// <summary>Copia del bot empaquetada dentro de SYNEVIA.</summary>
    public const string BundledFolderName = "IrisBot";
    public const string WebPrefix = "/iris-bot";

    /// <summary>
    /// Header names sent by BuildIdentityHeaders; the secret header carries the shared token read
    /// from control_token.txt.
    /// </summary>
    public const string HeaderSecret = "X-SyneVia-Secret";
    public const string HeaderUser = "X-SyneVia-User";
    public const string HeaderName = "X-SyneVia-Name";
    public const string HeaderRole = "X-SyneVia-Role";
    public const string HeaderServices = "X-SyneVia-Services";
    /// <summary>
    /// Added only when BuildIdentityHeaders receives a non-empty prefix.
    /// </summary>
    public const string HeaderPrefix = "X-Forwarded-Prefix";

    private static readonly TimeSpan PanelTicketLifetime = TimeSpan.FromSeconds(60);

    private readonly Data.Database _database;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly string _bundledDirectory;
    /// <summary>
    /// Shared client for the online probe; its 2-second timeout surfaces as TaskCanceledException,
    /// which IsPanelOnlineAsync turns into false.
    /// </summary>
    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>Tickets de un solo uso para abrir el panel, con su cuenta y su vencimiento.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (Guid UserId, DateTimeOffset ExpiresAt)> _panelTickets =
        new(StringComparer.Ordinal);

    /// <param name="bundledDirectory">
    /// Carpeta del Iris Bot que acompaña a esta instalación. Nunca lleva datos: se
    /// puede reemplazar al actualizar sin tocar nada de lo de antes.
    /// </param>
    public IrisBotService(Data.Database database, SettingsService settings, ActivityService activity, string? bundledDirectory = null)
    {
        _database = database;
        _settings = settings;
        _activity = activity;
        // Made absolute once so PendingMigrationSource can compare it against the chosen folder by
        // full path.
        _bundledDirectory = Path.GetFullPath(bundledDirectory ?? Path.Combine(AppContext.BaseDirectory, BundledFolderName));
        // The table and its services column must exist before any access query runs, so this
        // happens during construction.
        EnsureSchema();

        // The store gets a lambda rather than a fixed path, so it follows DataPath as folder
        // settings change.
        Secrets = new IrisBotSecretStore(() => DataPath);
        Runner = new IrisBotRunner(this);
    }

    /// <summary>Supervisor del bot.</summary>
    public IrisBotRunner Runner { get; }

    /// <summary>
    /// Crea un ticket de un solo uso para abrir el panel de Iris Bot sin volver a pedir
    /// la cuenta. Vence a los pocos segundos; de paso se descartan los ya vencidos.
    /// </summary>
    public string CreatePanelTicket(Guid userId)
    {
        // Expired tickets are swept on every issue; redemption is the only other removal, so
        // tickets never redeemed would otherwise stay in the dictionary.
        var now = DateTimeOffset.UtcNow;
        foreach (var (key, ticket) in _panelTickets)
        {
            if (ticket.ExpiresAt <= now)
            {
                _panelTickets.TryRemove(key, out _);
            }
        }

        // 32 random bytes give 44 Base64 characters ending in one '='; trimming it and swapping
        // '+' and '/' leaves a 43-character URL-safe value.
        var value = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _panelTickets[value] = (userId, now.Add(PanelTicketLifetime));
        return value;
    }

    /// <summary>
    /// Consume el ticket: una sola vez y hasta su vencimiento. Devuelve la cuenta a la
    /// que se entregó.
    /// </summary>
    public Guid? RedeemPanelTicket(string? ticket)
    {
        // Blank input or anything over 100 characters is rejected before the lookup; issued
        // tickets are 43 characters long.
        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > 100)
        {
            return null;
        }

        // TryRemove takes the ticket out whether or not it has expired, so redeeming the same
        // value twice fails the second time.
        if (!_panelTickets.TryRemove(ticket, out var issued))
        {
            return null;
        }

        // An expired ticket has already been consumed by the removal above, but it yields null.
        return issued.ExpiresAt > DateTimeOffset.UtcNow ? issued.UserId : null;
    }

    /// <summary>A qué parte del panel de Iris Bot le corresponde un panel del sitio.</summary>
    public static string PanelPathFor(string? section) => (section ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "mensajes" => "/mensajes",
        "musica" => "/musica",
        "minecraft" => "/minecraft",
        _ => "/",
    };

    /// <summary>¿Con esos servicios se puede abrir la sección pedida?</summary>
    public static bool SectionAllowed(string? section, IrisBotServices services) => (section ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "mensajes" => services.HasFlag(IrisBotServices.Messages),
        "musica" => services.HasFlag(IrisBotServices.Music),
        "minecraft" => services.HasFlag(IrisBotServices.Minecraft),
        _ => true,
    };

    public IrisBotSecretStore Secrets { get; }

    public ActivityService Activity => _activity;

    private void EnsureSchema()
    {
        using var connection = _database.Open();
        using (var create = connection.CreateCommand())
        {
            // Creates the access table on first run; a row means the account has access, and
            // deleting the user removes the row by cascade.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS iris_bot_access (
                    user_id TEXT PRIMARY KEY REFERENCES users(id) ON DELETE CASCADE,
                    granted_at TEXT NOT NULL,
                    granted_by TEXT NULL
                );
                """;
            create.ExecuteNonQuery();
        }

        var hasServices = false;
        using (var info = connection.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(iris_bot_access)";
            using var reader = info.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), "services", StringComparison.OrdinalIgnoreCase))
                {
                    hasServices = true;
                }
            }
        }

        if (!hasServices)
        {
            using var alter = connection.CreateCommand();
            // Added as nullable, so rows that predate it read as NULL, which GetServices treats as
            // All.
            alter.CommandText = "ALTER TABLE iris_bot_access ADD COLUMN services INTEGER NULL";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Servicios de la cuenta, o null si no tiene acceso. Un acceso sin servicios
    /// guardados equivale a todos los servicios de uso.
    /// </summary>
    public IrisBotServices? GetServices(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT services FROM iris_bot_access WHERE user_id = $id";
        command.Parameters.AddWithValue("$id", userId.ToString());
        using var reader = command.ExecuteReader();
        // No row means no access at all, which is distinct from a row with no services stored.
        if (!reader.Read())
        {
            return null;
        }

        // A stored number is masked with Everything so bits outside the known flags never reach
        // callers.
        return reader.IsDBNull(0)
            ? IrisBotServices.All
            : (IrisBotServices)reader.GetInt32(0) & IrisBotServices.Everything;
    }

    public HashSet<Guid> GetUsersWithAccess()
    {
        var users = new HashSet<Guid>();
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM iris_bot_access";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows whose user_id does not parse as a GUID are skipped instead of failing the whole
            // read.
            if (Guid.TryParse(reader.GetString(0), out var id))
            {
                users.Add(id);
            }
        }

        return users;
    }

    /// <summary>
    /// Grants or revokes access and logs to the target account only when a row was actually
    /// inserted or deleted, so repeating a grant or revoke leaves no entry.
    /// </summary>
    public async Task SetAccessAsync(Guid actingAdminId, Guid targetUserId, bool allowed, string? remoteAddress = null)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        if (allowed)
        {
            // INSERT ... SELECT ... WHERE EXISTS adds nothing for an unknown account, and ON
            // CONFLICT DO NOTHING keeps an existing row, so re-granting does not reset services
            // chosen earlier.
            command.CommandText = """
                INSERT INTO iris_bot_access (user_id, granted_at, granted_by, services)
                SELECT $id, $at, $by, $services WHERE EXISTS (SELECT 1 FROM users WHERE id = $id)
                ON CONFLICT(user_id) DO NOTHING
                """;
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$by", actingAdminId.ToString());
            // A new grant starts with All stored explicitly rather than NULL.
            command.Parameters.AddWithValue("$services", (int)IrisBotServices.All);
        }
        else
        {
            command.CommandText = "DELETE FROM iris_bot_access WHERE user_id = $id";
        }

        // $id is bound after the branch because both statements use it.
        command.Parameters.AddWithValue("$id", targetUserId.ToString());
        if (await command.ExecuteNonQueryAsync().ConfigureAwait(false) > 0)
        {
            _activity.Log(targetUserId, "irisbot.access",
                allowed ? "Acceso al panel de Iris Bot concedido." : "Acceso al panel de Iris Bot retirado.",
                remoteAddress);
        }
    }

    /// <summary>
    /// Changes services only for an account that already has a row; it never creates one, so an
    /// account without access stays without it.
    /// </summary>
    public async Task SetServicesAsync(Guid actingAdminId, Guid targetUserId, IrisBotServices services, string? remoteAddress = null)
    {
        // Bits outside Everything are dropped before saving, matching the mask GetServices applies
        // on read.
        services &= IrisBotServices.Everything;
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // The extra condition makes the row count zero when nothing changes, so saving the same
        // set logs nothing.
        command.CommandText = """
            UPDATE iris_bot_access SET services = $services
            WHERE user_id = $id AND (services IS NULL OR services <> $services)
            """;
        command.Parameters.AddWithValue("$services", (int)services);
        command.Parameters.AddWithValue("$id", targetUserId.ToString());
        if (await command.ExecuteNonQueryAsync().ConfigureAwait(false) > 0)
        {
            _activity.Log(targetUserId, "irisbot.access", "Servicios de Iris Bot: " + DescribeServices(services) + ".", remoteAddress);
        }
    }

    /// <summary>
    /// Builds the readable list for the activity log in a fixed order; an empty set reads as
    /// "ninguno".
    /// </summary>
    public static string DescribeServices(IrisBotServices services)
    {
        var names = new List<string>();
        if (services.HasFlag(IrisBotServices.Messages))
        {
            names.Add("Mensajes");
        }

        if (services.HasFlag(IrisBotServices.Music))
        {
            names.Add("Música");
        }

        if (services.HasFlag(IrisBotServices.Minecraft))
        {
            names.Add("Minecraft");
        }

        // Control is listed here but never appears in ServicesHeaderValue.
        if (services.HasFlag(IrisBotServices.Control))
        {
            names.Add("Control del bot");
        }

        return names.Count != 0 ? string.Join(", ", names) : "ninguno";
    }

    /// <summary>
    /// An account without access (null) counts as having no control.
    /// </summary>
    public bool CanControl(Guid userId)
        => GetServices(userId) is { } services && services.HasFlag(IrisBotServices.Control);

    /// <summary>
    /// Comma-separated lowercase names for the services header, in the same order SectionAllowed
    /// checks them; Control is left out, and an empty set gives an empty string.
    /// </summary>
    public static string ServicesHeaderValue(IrisBotServices services)
    {
        var names = new List<string>();
        if (services.HasFlag(IrisBotServices.Messages))
        {
            names.Add("mensajes");
        }

        if (services.HasFlag(IrisBotServices.Music))
        {
            names.Add("musica");
        }

        if (services.HasFlag(IrisBotServices.Minecraft))
        {
            names.Add("minecraft");
        }

        return string.Join(",", names);
    }

    /// <summary>
    /// Null when the bundled folder lacks the start script or the iris_control folder, so such a
    /// copy counts as absent.
    /// </summary>
    public string? BundledDirectory
        => LooksLikeBotDirectory(_bundledDirectory) ? _bundledDirectory : null;

    /// <summary>
    /// Si se usa la copia incluida con la instalación: manda salvo que se haya pedido
    /// explícitamente otra carpeta.
    /// </summary>
    public bool UsesBundled => BundledDirectory is not null
        && _settings.Get(KeyUseCustomDirectory, null) != "1";

    /// <summary>
    /// A blank or whitespace setting counts as no chosen folder.
    /// </summary>
    private string? CustomDirectory
    {
        get
        {
            var value = _settings.Get(KeyDirectory, null);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    /// <summary>Desde dónde se inicia el bot.</summary>
    public string? BotDirectory => UsesBundled ? BundledDirectory : CustomDirectory;

    /// <summary>
    /// Dónde vive lo del bot. Con la copia incluida, en la carpeta de datos de
    /// SYNEVIA y no junto al bot; con una carpeta elegida, en esa carpeta.
    /// </summary>
    public string? HomeDirectory => UsesBundled
        ? Path.Combine(_database.DataDirectory, BundledFolderName)
        : CustomDirectory;

    /// <summary>Donde viven los datos del propio bot: plan, mensajes y archivos.</summary>
    public string? DataPath
    {
        get
        {
            // Example: with the bundled copy in use and data directory D, this yields
            // D/IrisBot/data.
            var dir = HomeDirectory;
            return dir is null ? null : Path.Combine(dir, "data");
        }
    }

    public void SetBotDirectory(string directory)
    {
        // Made absolute before checking and storing, so the saved setting does not depend on the
        // current directory.
        var full = Path.GetFullPath(directory);
        if (!LooksLikeBotDirectory(full))
        {
            throw new InvalidOperationException("Esa carpeta no parece Iris Bot: debe contener iniciar_unificado.py e iris_control.");
        }

        _settings.Set(KeyDirectory, full);
        // The flag is set only when a bundled copy exists; without one, UsesBundled is false
        // anyway and the chosen folder is used.
        if (BundledDirectory is not null)
        {
            _settings.Set(KeyUseCustomDirectory, "1");
        }

        _activity.Log(null, "irisbot.config", "Carpeta de Iris Bot: " + full);
    }

    /// <summary>Vuelve al Iris Bot incluido con la aplicación, ignorando la carpeta elegida.</summary>
    public void UseBundled()
    {
        // Clearing only the flag keeps the chosen folder in settings, which PendingMigrationSource
        // needs in order to find old data.
        _settings.Set(KeyUseCustomDirectory, null);
        _activity.Log(null, "irisbot.config", "Se usa el Iris Bot incluido con SYNEVIA.");
    }

    /// <summary>
    /// A folder counts as the bot when it holds the start script file and an iris_control
    /// subfolder; nothing else is checked.
    /// </summary>
    public static bool LooksLikeBotDirectory(string directory)
        => File.Exists(Path.Combine(directory, "iniciar_unificado.py"))
            && Directory.Exists(Path.Combine(directory, "iris_control"));

    /// <summary>Busca un Iris Bot en el escritorio y en las carpetas superiores a la aplicación.</summary>
    public string? TryDetectBotDirectory()
    {
        var candidates = new List<string>();

        // Desktop candidates are added first, so a copy there wins over one found near the
        // application.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(desktop))
        {
            candidates.Add(Path.Combine(desktop, "Iris Bot"));
            candidates.Add(Path.Combine(desktop, "Sistema de Backup", "Iris Bot"));
        }

        // En desarrollo la carpeta queda enterrada en bin/Debug/net10.0; se suben algunos
        // niveles buscando la carpeta del bot.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Six passes check the base directory itself and up to five parents, stopping early at the
        // root where Parent is null.
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "Iris Bot"));
        }

        // The first candidate in list order that passes LooksLikeBotDirectory wins; the result is
        // null when none does.
        return candidates.FirstOrDefault(LooksLikeBotDirectory);
    }

    /// <summary>
    /// Carpeta elegida a mano que todavía tiene datos del bot mientras la copia incluida
    /// aún no tiene los suyos. De ahí se trae una sola vez lo de antes.
    /// </summary>
    public string? PendingMigrationSource
    {
        get
        {
            // A migration is pending only while the bundled copy is in use and its home has no
            // data folder yet; once data exists this returns null, which limits the migration to a
            // single run.
            if (!UsesBundled || HomeDirectory is not { } home || Directory.Exists(Path.Combine(home, "data")))
            {
                return null;
            }

            var custom = CustomDirectory;
            // The chosen folder must be set, hold a data folder, and differ from the bundled
            // folder by full path, ignoring case.
            if (custom is null
                || !Directory.Exists(Path.Combine(custom, "data"))
                || string.Equals(Path.GetFullPath(custom), _bundledDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return custom;
        }
    }

    /// <summary>
    /// Copia — no mueve — lo de antes, para no perder plan, mensajes ni archivos.
    /// </summary>
    public bool MigrateLegacyData()
    {
        var legacy = PendingMigrationSource;
        var home = HomeDirectory;
        // Returns false with nothing touched when no migration is pending.
        if (legacy is null || home is null)
        {
            return false;
        }

        // Se junta en una carpeta aparte y recién entonces se mueve a su lugar, para que
        // la carpeta de datos no quede a medias.
        var incoming = Path.Combine(home, ".migrando");
        // A staging folder left by an interrupted run is removed first, so stale files do not mix
        // into the new copy.
        if (Directory.Exists(incoming))
        {
            Directory.Delete(incoming, recursive: true);
        }

        // Any subfolder named logs, at any depth, is left out, and CopyDirectory also skips
        // __pycache__.
        CopyDirectory(Path.Combine(legacy, "data"), Path.Combine(incoming, "data"), name => name.Equals("logs", StringComparison.OrdinalIgnoreCase));
        var instance = Path.Combine(legacy, "iris_control", "instance");
        if (Directory.Exists(instance))
        {
            // The instance folder is copied straight to its final place with overwrite, not
            // through staging, and is skipped when the old folder has none.
            CopyDirectory(instance, Path.Combine(home, "iris_control", "instance"), _ => false);
        }

        // Moving the finished staged folder in one step makes the data folder appear complete; the
        // target is free because PendingMigrationSource just confirmed home/data did not exist.
        Directory.Move(Path.Combine(incoming, "data"), Path.Combine(home, "data"));
        Directory.Delete(incoming, recursive: true);
        _activity.Log(null, "irisbot.config", "Datos de Iris Bot copiados de " + legacy + " a la carpeta de datos de SYNEVIA.");
        return true;
    }

    /// <summary>
    /// Recursive copy that overwrites existing files; the skip test applies only to folder names,
    /// at every level.
    /// </summary>
    private static void CopyDirectory(string source, string target, Func<string, bool> skip)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            var name = Path.GetFileName(directory);
            if (skip(name) || name.Equals("__pycache__", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyDirectory(directory, Path.Combine(target, name), skip);
        }
    }

    public Uri PanelUri => LoopbackSetting(KeyPanelUrl, DefaultPanelUrl);
    public Uri ControlUri => LoopbackSetting(KeyControlUrl, DefaultControlUrl);

    /// <summary>
    /// A dónde se le habla al bot. Nunca deja salir secreto y contexto de seguridad a
    /// otro equipo por una configuración mal escrita.
    /// </summary>
    private Uri LoopbackSetting(string key, string fallback)
    {
        // The null-coalescing fallback covers a null coming back from settings.
        var raw = _settings.Get(key, fallback) ?? fallback;
        // A value that does not parse as an absolute URI, or that points at a non-loopback host,
        // is replaced by the default loopback address.
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.IsLoopback ? uri : new Uri(fallback);
    }

    /// <summary>
    /// El secreto que el bot escribe al arrancar. Acepta el primero legible de al menos
    /// 32 caracteres; en una instalación vieja puede estar en la carpeta de origen.
    /// </summary>
    public string? ReadSharedSecret()
    {
        // The current data folder is tried first; the old folder is added only while a migration
        // is pending.
        var candidates = new List<string>();
        if (DataPath is not null)
        {
            candidates.Add(Path.Combine(DataPath, "control_token.txt"));
        }

        if (PendingMigrationSource is { } legacy)
        {
            candidates.Add(Path.Combine(legacy, "data", "control_token.txt"));
        }

        // A missing file raises FileNotFoundException or DirectoryNotFoundException, both of which
        // are IOException, so the loop moves on to the next candidate.
        foreach (var candidate in candidates)
        {
            try
            {
                // Whitespace around the token is trimmed, and a value under 32 characters is
                // passed over instead of accepted.
                var secret = File.ReadAllText(candidate).Trim();
                if (secret.Length >= 32)
                {
                    return secret;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return null;
    }

    /// <summary>Si el panel del bot responde en la dirección configurada.</summary>
    public async Task<bool> IsPanelOnlineAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any HTTP response counts as online, even an error status; only a failed request or a
            // timeout gives false.
            using var response = await _probe.GetAsync(new Uri(PanelUri, "/login"), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A cancelled caller token also lands here and is reported as offline.
            return false;
        }
    }

    /// <summary>
    /// Estado del bot y, si algo falta, qué: la carpeta, que esté encendido o su token.
    /// </summary>
    public async Task<IrisBotStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Checks stop at the first failure, so the message names the first missing piece; the two
        // flags turn true as the folder check and then the panel probe pass.
        if (BotDirectory is null)
        {
            return new IrisBotStatus(false, false, "Todavía no se eligió la carpeta de Iris Bot.");
        }

        if (!LooksLikeBotDirectory(BotDirectory))
        {
            return new IrisBotStatus(false, false, "No se encuentra Iris Bot en " + BotDirectory + ".");
        }

        if (!await IsPanelOnlineAsync(cancellationToken).ConfigureAwait(false))
        {
            return new IrisBotStatus(true, false, "Iris Bot está apagado.");
        }

        // A running panel without a readable token is reported on its own, because identity
        // headers cannot be built without it.
        if (ReadSharedSecret() is null)
        {
            return new IrisBotStatus(true, true, "Iris Bot todavía no generó su token de control.");
        }

        return new IrisBotStatus(true, true, null);
    }

    /// <summary>
    /// Los datos que SYNEVIA le manda al bot con cada pedido: qué cuenta es, bajo
    /// qué rol y con qué servicios.
    /// </summary>
    public IReadOnlyDictionary<string, string>? BuildIdentityHeaders(string username, string displayName, IrisBotRole role, string? prefix = null, IrisBotServices services = IrisBotServices.All)
    {
        // Without a secret no headers are built at all; callers get null instead of a set missing
        // the secret.
        var secret = ReadSharedSecret();
        if (secret is null)
        {
            return null;
        }

        // Keys compare case-insensitively, as HTTP header names do. The display name falls back to
        // the username when blank and is percent-escaped so non-ASCII text survives as a header
        // value. Any role other than Administrator is sent as "operador".
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [HeaderSecret] = secret,
            [HeaderUser] = username,
            [HeaderName] = Uri.EscapeDataString(string.IsNullOrWhiteSpace(displayName) ? username : displayName),
            [HeaderRole] = role == IrisBotRole.Administrator ? "administrador" : "operador",
            [HeaderServices] = ServicesHeaderValue(services),
        };

        if (!string.IsNullOrEmpty(prefix))
        {
            headers[HeaderPrefix] = prefix;
        }

        return headers;
    }
}
