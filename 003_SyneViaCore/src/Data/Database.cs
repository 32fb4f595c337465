/*
 * Creates, upgrades, opens and copies the SQLite file iris.db kept under a given data directory.
 * The constructor fixes the path and connection string once. Every member that touches the
 * database gets its connection from Open, except BackupTo's destination side and ClearPools.
 * Initialize lays down the base tables and then calls Migrate, which adds later columns, tables
 * and indexes in place, removes retired ones and stamps user_version 11. Its steps are guarded by
 * IF NOT EXISTS, column lookups or the version read at its start, so running it again on an
 * up-to-date file makes no schema change. GetUserVersion reads that stamp, BackupTo copies the
 * live database through SQLite's online backup, and ClearPools releases pooled connections.
 */
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Data;

/// <summary>
/// Holds no open connection of its own. Each method opens and disposes what it needs, and Open
/// leaves disposal of the connection it returns to the caller.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Resolved once to an absolute path, so later changes to the process working directory don't
    /// move the database.
    /// </summary>
    public string DataDirectory { get; }
    public string DatabasePath { get; }
    /// <summary>
    /// Built once and reused by Open, so every connection uses the same string, which is what lets
    /// the pool reuse them.
    /// </summary>
    public string ConnectionString { get; }

    public Database(string dataDirectory)
    {
        // Null, empty and whitespace-only values are rejected before any directory or file is
        // touched.
        if (string.IsNullOrWhiteSpace(dataDirectory))
            throw new ArgumentException("El directorio de datos internos es obligatorio.", nameof(dataDirectory));

        DataDirectory = Path.GetFullPath(dataDirectory);
        // Does nothing if the directory already exists. It must exist before SQLite can create
        // iris.db inside it.
        Directory.CreateDirectory(DataDirectory);

        DatabasePath = Path.Combine(DataDirectory, "iris.db");
        // ReadWriteCreate makes SQLite create an empty iris.db on first open. Shared cache lets
        // connections in this process share one page cache. Pooling keeps closed connections for
        // reuse, and DefaultTimeout is the command timeout in seconds.
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
            DefaultTimeout = 10
        }.ToString();
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 8000; PRAGMA temp_store = MEMORY;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Call before using the database. Order matters: the base script, then Migrate, then
    /// statistics optimisation.
    /// </summary>
    public void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL journal mode is stored in the database file, so it persists for later connections.
        // IF NOT EXISTS leaves an older table untouched even when its columns differ from this
        // script, which is why Migrate adds columns separately. Usernames are unique ignoring
        // case, so "Ana" and "ana" collide. File paths are unique per user ignoring case, so
        // "Docs/a.txt" and "docs/A.TXT" are the same row.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS users (
                id TEXT PRIMARY KEY,
                username TEXT NOT NULL COLLATE NOCASE UNIQUE,
                display_name TEXT NOT NULL,
                password_hash TEXT NOT NULL,
                role TEXT NOT NULL CHECK (role IN ('admin','user')),
                is_active INTEGER NOT NULL DEFAULT 1,
                quota_bytes INTEGER NOT NULL DEFAULT 0,
                quota_unlimited INTEGER NOT NULL DEFAULT 0,
                upload_suspended INTEGER NOT NULL DEFAULT 0,
                must_change_password INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                last_login_at TEXT NULL,
                avatar_file TEXT NULL,
                first_name TEXT NULL,
                last_name TEXT NULL,
                profile_completed_at TEXT NULL,
                bio TEXT NULL,
                profile_color TEXT NULL,
                status TEXT NOT NULL DEFAULT 'active'
                    CHECK (status IN ('active','pending','blocked'))
            );

            CREATE TABLE IF NOT EXISTS invitations (
                id TEXT PRIMARY KEY,
                code_hash TEXT NOT NULL UNIQUE,
                created_by TEXT NOT NULL,
                created_by_username TEXT NOT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                quota_bytes INTEGER NOT NULL,
                used_at TEXT NULL,
                used_by TEXT NULL,
                used_by_username TEXT NULL,
                revoked_at TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_invitations_created ON invitations(created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_invitations_expiry ON invitations(expires_at);

            CREATE TABLE IF NOT EXISTS sessions (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                token_hash TEXT NOT NULL UNIQUE,
                csrf_token TEXT NOT NULL,
                kind TEXT NOT NULL,
                remote_address TEXT NOT NULL DEFAULT '',
                device_id TEXT NULL,
                device_name TEXT NULL,
                platform TEXT NULL,
                app_version TEXT NULL,
                last_ip TEXT NULL,
                access_expires_at TEXT NULL,
                created_at TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                expires_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sessions_user ON sessions(user_id);
            CREATE INDEX IF NOT EXISTS idx_sessions_expiry ON sessions(expires_at);

            CREATE TABLE IF NOT EXISTS files (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                relative_path TEXT NOT NULL COLLATE NOCASE,
                name TEXT NOT NULL,
                size INTEGER NOT NULL,
                category TEXT NOT NULL,
                mime_type TEXT NOT NULL,
                sha256 TEXT NULL,
                created_at TEXT NOT NULL,
                modified_at TEXT NOT NULL,
                deleted_at TEXT NULL,
                original_path TEXT NULL,
                UNIQUE(user_id, relative_path)
            );
            CREATE INDEX IF NOT EXISTS idx_files_user_category ON files(user_id, category);
            CREATE INDEX IF NOT EXISTS idx_files_user_path ON files(user_id, relative_path);
            -- Galería, Fotos y Vídeos: por categoría y de lo más nuevo a lo más viejo.
            CREATE INDEX IF NOT EXISTS idx_files_user_category_modified ON files(user_id, category, modified_at DESC);
            -- Limpieza: tamaños repetidos y los que más ocupan.
            CREATE INDEX IF NOT EXISTS idx_files_user_size ON files(user_id, size DESC);

            CREATE TABLE IF NOT EXISTS trash_items (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                name TEXT NOT NULL,
                original_path TEXT NOT NULL COLLATE NOCASE,
                trash_path TEXT NOT NULL,
                is_directory INTEGER NOT NULL,
                size INTEGER NOT NULL DEFAULT 0,
                deleted_at TEXT NOT NULL,
                expires_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_trash_user ON trash_items(user_id);

            CREATE TABLE IF NOT EXISTS activity (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                user_id TEXT NULL,
                action TEXT NOT NULL,
                details TEXT NULL,
                remote_address TEXT NULL,
                created_at TEXT NOT NULL,
                level TEXT NOT NULL DEFAULT 'INFO',
                component TEXT NULL,
                operation TEXT NULL,
                exception TEXT NULL,
                stack_trace TEXT NULL,
                correlation_id TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_activity_date ON activity(created_at DESC);

            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS quota_changes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                admin_user_id TEXT NOT NULL,
                admin_username TEXT NOT NULL,
                target_user_id TEXT NOT NULL,
                target_username TEXT NOT NULL,
                old_quota_bytes INTEGER NOT NULL,
                new_quota_bytes INTEGER NOT NULL,
                old_unlimited INTEGER NOT NULL,
                new_unlimited INTEGER NOT NULL,
                old_upload_suspended INTEGER NOT NULL,
                new_upload_suspended INTEGER NOT NULL,
                reason TEXT NULL,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_quota_changes_target ON quota_changes(target_user_id, id DESC);
            CREATE INDEX IF NOT EXISTS idx_quota_changes_date ON quota_changes(created_at DESC);

            CREATE TABLE IF NOT EXISTS backups (
                id TEXT PRIMARY KEY,
                file_path TEXT NOT NULL,
                created_at TEXT NOT NULL,
                size_bytes INTEGER NOT NULL,
                includes_files INTEGER NOT NULL,
                status TEXT NOT NULL,
                sha256 TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS user_transfer_limits (
                user_id TEXT PRIMARY KEY,
                max_parallel INTEGER NOT NULL,
                updated_at TEXT NOT NULL,
                updated_by TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS user_requests (
                id TEXT PRIMARY KEY,
                requested_by TEXT NOT NULL,
                requested_by_username TEXT NOT NULL,
                username TEXT NOT NULL COLLATE NOCASE,
                display_name TEXT NOT NULL,
                password_hash TEXT NOT NULL,
                role TEXT NOT NULL CHECK (role IN ('admin','user')),
                quota_bytes INTEGER NOT NULL DEFAULT 0,
                quota_unlimited INTEGER NOT NULL DEFAULT 0,
                status TEXT NOT NULL DEFAULT 'pending'
                    CHECK (status IN ('pending','processing','approved','rejected')),
                error TEXT NULL,
                result_user_id TEXT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                next_attempt_at TEXT NULL,
                remote_address TEXT NULL,
                correlation_id TEXT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_user_requests_status
                ON user_requests(status, next_attempt_at);
            CREATE INDEX IF NOT EXISTS idx_user_requests_date
                ON user_requests(created_at DESC);
            """;
        // Runs every statement of the script in order in one call. A failing statement throws and
        // stops the statements after it.
        command.ExecuteNonQuery();
        // Must follow the base script, because Migrate alters and indexes tables that the script
        // creates.
        Migrate(connection);

        // Optimiza el estadisticos de indices al arranque (consejo de reindexado PRAGMA optimize).
        using var optimize = connection.CreateCommand();
        // A failure here is swallowed. The schema is already complete, so only the index
        // statistics refresh is lost.
        optimize.CommandText = "PRAGMA optimize = 0x10002;";
        try { optimize.ExecuteNonQuery(); } catch (SqliteException) { /* no es critico */ }
    }

    /// <summary>
    /// Brings any earlier layout up to the current schema. Several steps depend on the order:
    /// columns must exist before the indexes that use them, and an index must be gone before its
    /// column can be dropped.
    /// </summary>
    private static void Migrate(SqliteConnection connection)
    {
        int version;
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA user_version";
            // Read before any change and kept in a local. The one-time data fixes at the end use
            // this value even though user_version is rewritten before them.
            version = Convert.ToInt32(pragma.ExecuteScalar());
        }

        // Cuotas nunca fijadas existían en bases muy antiguas cuando no había cuota por defecto.
        // No se restringe el almacenamiento solo por la migración de Iris.
        EnsureColumn(connection, "users", "quota_unlimited", "INTEGER NOT NULL DEFAULT 0");
        // If the column is missing, EnsureColumn adds it. A NOT NULL column needs its DEFAULT so
        // SQLite can fill the existing rows, so older accounts get 0 here. New installs already
        // have these columns from Initialize, so the calls return early there.
        EnsureColumn(connection, "users", "upload_suspended", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, "users", "must_change_password", "INTEGER NOT NULL DEFAULT 0");

        // v7: correo y estado de verificación. Migración
        // idempotente: las cuentas ya creadas conservan su sesión y quedan
        // marcadas como no verificadas en lugar de bloqueadas.
        EnsureColumn(connection, "users", "email", "TEXT NULL");
        // None of the email columns are in Initialize's users table, so every database gets them
        // here. They must exist before the partial unique index on email is created in the script
        // further down.
        EnsureColumn(connection, "users", "email_verified_at", "TEXT NULL");
        EnsureColumn(connection, "users", "email_verification_required", "INTEGER NOT NULL DEFAULT 0");

        // v6: perfil editable del propio usuario (foto de perfil ya estaba).
        EnsureColumn(connection, "users", "first_name", "TEXT NULL");
        EnsureColumn(connection, "users", "last_name", "TEXT NULL");
        EnsureColumn(connection, "users", "profile_completed_at", "TEXT NULL");
        EnsureColumn(connection, "users", "bio", "TEXT NULL");
        EnsureColumn(connection, "users", "profile_color", "TEXT NULL");

        // v4: compartir carpetas/archivos propios con otros usuarios. Es idempotente, como el resto de migraciones.
        using (var command = connection.CreateCommand())
        {
            // The same owner path can be shared once per recipient. relative_path has no NOCASE
            // collation here, so "a/b" and "A/b" count as separate shares. Deleting either user
            // removes the share through the cascade.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS shares (
                    id TEXT PRIMARY KEY,
                    owner_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    recipient_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL,
                    name TEXT NOT NULL,
                    is_directory INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    UNIQUE (owner_id, recipient_id, relative_path)
                );
                CREATE INDEX IF NOT EXISTS idx_shares_recipient ON shares(recipient_id);
                CREATE INDEX IF NOT EXISTS idx_shares_owner ON shares(owner_id);
                """;
            command.ExecuteNonQuery();
        }

        // Favorites are keyed by user and case-insensitive path, so a path can be a favorite only
        // once per user. Guest link tokens must be unique across all owners.
        using (var command = connection.CreateCommand())
        {
            // Favoritos propios y enlaces de invitado.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS favorites (
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL COLLATE NOCASE,
                    name TEXT NOT NULL,
                    is_directory INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    PRIMARY KEY (user_id, relative_path)
                );
                CREATE TABLE IF NOT EXISTS guest_links (
                    id TEXT PRIMARY KEY,
                    token TEXT NOT NULL UNIQUE,
                    owner_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL,
                    name TEXT NOT NULL,
                    size INTEGER NOT NULL DEFAULT 0,
                    password_hash TEXT NULL,
                    created_at TEXT NOT NULL,
                    expires_at TEXT NOT NULL,
                    downloads INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_guest_links_owner ON guest_links(owner_id);
                """;
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            // Playlist items are keyed by playlist and position, so the same track can appear at
            // several positions but two items can't share one. Deleting a playlist removes its
            // items. music_plays has no key, so each play is a separate row.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS playlists (
                    id TEXT PRIMARY KEY,
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    name TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_playlists_user ON playlists(user_id);
                CREATE TABLE IF NOT EXISTS playlist_items (
                    playlist_id TEXT NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
                    position INTEGER NOT NULL,
                    relative_path TEXT NOT NULL,
                    added_at TEXT NOT NULL,
                    PRIMARY KEY (playlist_id, position)
                );
                CREATE TABLE IF NOT EXISTS music_likes (
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL COLLATE NOCASE,
                    created_at TEXT NOT NULL,
                    PRIMARY KEY (user_id, relative_path)
                );
                CREATE TABLE IF NOT EXISTS music_plays (
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL,
                    played_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_music_plays_user ON music_plays(user_id, played_at);
                CREATE TABLE IF NOT EXISTS audio_tags (
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    relative_path TEXT NOT NULL COLLATE NOCASE,
                    stamp TEXT NOT NULL,
                    title TEXT NULL,
                    artist TEXT NULL,
                    album TEXT NULL,
                    duration_ms INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (user_id, relative_path)
                );
                """;
            command.ExecuteNonQuery();
        }

        // Valneno: conversación, memoria e historias por usuario.
        using (var command = connection.CreateCommand())
        {
            // The messages index on (user_id, id) lets one user's history be read in insertion
            // order. Story parts cascade from their story, which cascades from the user, so
            // deleting a user clears the whole chain.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS valneno_messages (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    role TEXT NOT NULL,
                    content TEXT NOT NULL,
                    source TEXT NOT NULL DEFAULT 'pc',
                    mood TEXT NULL,
                    summarized INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_valneno_messages_user ON valneno_messages(user_id, id);
                CREATE TABLE IF NOT EXISTS valneno_memories (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    kind TEXT NOT NULL,
                    content TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_valneno_memories_user ON valneno_memories(user_id, kind);
                CREATE TABLE IF NOT EXISTS valneno_stories (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                    title TEXT NOT NULL,
                    person TEXT NOT NULL,
                    owner_alias TEXT NOT NULL,
                    narrative TEXT NOT NULL DEFAULT '',
                    summary TEXT NULL,
                    status TEXT NOT NULL DEFAULT 'paused',
                    error TEXT NULL,
                    first_at TEXT NULL,
                    last_at TEXT NULL,
                    message_count INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS valneno_story_parts (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    story_id INTEGER NOT NULL REFERENCES valneno_stories(id) ON DELETE CASCADE,
                    kind TEXT NOT NULL,
                    period TEXT NOT NULL,
                    seq INTEGER NOT NULL,
                    detailed INTEGER NOT NULL DEFAULT 0,
                    content TEXT NOT NULL,
                    summary TEXT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_valneno_story_parts ON valneno_story_parts(story_id, kind, seq);
                """;
            command.ExecuteNonQuery();
        }

        // v8: aprobación del administrador. El bloqueo administrativo no se reutiliza
        // para cuentas recién verificadas, por eso tiene columna propia.
        EnsureColumn(connection, "users", "status", "TEXT NOT NULL DEFAULT 'active'");

        // v8: motivo de la entrada, su nivel INFO/DEBUG/WARN/ERROR y la traza con
        // la que se reconstruyo cada error para investigarlo.
        EnsureColumn(connection, "activity", "level", "TEXT NOT NULL DEFAULT 'INFO'");
        // These columns, together with level above, must exist before the script below indexes
        // activity on level and correlation_id. On an older file without them, that CREATE INDEX
        // would fail.
        EnsureColumn(connection, "activity", "component", "TEXT NULL");
        EnsureColumn(connection, "activity", "operation", "TEXT NULL");
        EnsureColumn(connection, "activity", "exception", "TEXT NULL");
        EnsureColumn(connection, "activity", "stack_trace", "TEXT NULL");
        EnsureColumn(connection, "activity", "correlation_id", "TEXT NULL");

        // v9: un mismo usuario puede abrir varios dispositivos. Las columnas
        // se anaden con DEFAULT NULL para conservar las sesiones existentes.
        EnsureColumn(connection, "sessions", "device_id", "TEXT NULL");
        // All nullable with no default, so existing sessions rows keep working with NULL in each
        // new column.
        EnsureColumn(connection, "sessions", "device_name", "TEXT NULL");
        EnsureColumn(connection, "sessions", "platform", "TEXT NULL");
        EnsureColumn(connection, "sessions", "app_version", "TEXT NULL");
        EnsureColumn(connection, "sessions", "last_ip", "TEXT NULL");
        EnsureColumn(connection, "sessions", "access_expires_at", "TEXT NULL");

        // v9: sesiones de larga duración con refresco rotativo.
        using var migrateCommand = connection.CreateCommand();
        migrateCommand.CommandText = """
            -- v9: perfil confirmado por el usuario. Las cuentas existentes se
            -- consideran completas una sola vez al migrar desde v8; los registros
            -- nuevos se crean con profile_completed_at NULL hasta que lo confirman.
            CREATE INDEX IF NOT EXISTS idx_activity_user_date ON activity(user_id, created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_activity_level_date ON activity(level, created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_activity_correlation ON activity(correlation_id);

            CREATE TABLE IF NOT EXISTS session_refresh_tokens (
                id TEXT PRIMARY KEY,
                session_id TEXT NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
                token_hash TEXT NOT NULL UNIQUE,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                revoked_at TEXT NULL,
                replaced_by_id TEXT NULL,
                remote_address TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_refresh_session ON session_refresh_tokens(session_id);
            CREATE INDEX IF NOT EXISTS idx_refresh_expiry ON session_refresh_tokens(expires_at);

            -- v5: respuestas idempotentes para escrituras de la API.
            CREATE TABLE IF NOT EXISTS api_idempotency (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                method TEXT NOT NULL,
                path TEXT NOT NULL,
                idempotency_key TEXT NOT NULL,
                request_hash TEXT NOT NULL,
                status_code INTEGER NOT NULL,
                response_body BLOB NOT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                UNIQUE(user_id, method, path, idempotency_key)
            );
            CREATE INDEX IF NOT EXISTS idx_idempotency_expiry ON api_idempotency(expires_at);

            -- v6: sesiones de subida reanudable persistentes.
            CREATE TABLE IF NOT EXISTS upload_sessions (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                file_name TEXT NOT NULL,
                target_path TEXT NOT NULL DEFAULT '',
                temp_name TEXT NOT NULL,
                size INTEGER NOT NULL,
                received_bytes INTEGER NOT NULL DEFAULT 0,
                sha256_expected TEXT NULL,
                sha256_final TEXT NULL,
                content_type TEXT NULL,
                conflict_policy TEXT NOT NULL DEFAULT 'rename',
                status TEXT NOT NULL DEFAULT 'active'
                    CHECK (status IN ('active','completed','aborted','expired')),
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                completed_path TEXT NULL,
                last_error TEXT NULL,
                remote_address TEXT NULL,
                UNIQUE(user_id, temp_name)
            );
            CREATE INDEX IF NOT EXISTS idx_upload_sessions_user_status
                ON upload_sessions(user_id, status, updated_at DESC);
            CREATE INDEX IF NOT EXISTS idx_upload_sessions_expiry
                ON upload_sessions(expires_at);

            -- v7: correo y códigos efímeros de verificación.
            -- Los índices son parciales para que las cuentas antiguas sin correo sigan
            -- siendo válidas sin rellenar datos ni reescribir filas existentes.
            CREATE UNIQUE INDEX IF NOT EXISTS idx_users_email_unique
                ON users(email COLLATE NOCASE) WHERE email IS NOT NULL;

            CREATE TABLE IF NOT EXISTS auth_tokens (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                purpose TEXT NOT NULL CHECK (purpose IN ('email_verification','password_reset')),
                email TEXT NOT NULL COLLATE NOCASE,
                code_hash TEXT NOT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                consumed_at TEXT NULL,
                remote_address TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_auth_tokens_user_purpose
                ON auth_tokens(user_id, purpose, created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_auth_tokens_expiry
                ON auth_tokens(expires_at);

            -- Registro pendiente: la cuenta solo se crea cuando el código enviado
            -- al correo se confirma. La contraseña ya viaja como hash Argon2id.
            CREATE TABLE IF NOT EXISTS pending_registrations (
                id TEXT PRIMARY KEY,
                username TEXT NOT NULL COLLATE NOCASE UNIQUE,
                display_name TEXT NOT NULL,
                email TEXT NOT NULL COLLATE NOCASE UNIQUE,
                password_hash TEXT NOT NULL,
                code_hash TEXT NOT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_sent_at TEXT NOT NULL,
                remote_address TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_pending_registrations_expiry
                ON pending_registrations(expires_at);

            -- v10: invitaciones de un solo uso para el acceso Android. La cuota
            -- queda fijada al crearla; el código solo se guarda como hash SHA-256.
            CREATE TABLE IF NOT EXISTS invitations (
                id TEXT PRIMARY KEY,
                code_hash TEXT NOT NULL UNIQUE,
                created_by TEXT NOT NULL,
                created_by_username TEXT NOT NULL,
                created_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                quota_bytes INTEGER NOT NULL,
                used_at TEXT NULL,
                used_by TEXT NULL,
                used_by_username TEXT NULL,
                revoked_at TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_invitations_created ON invitations(created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_invitations_expiry ON invitations(expires_at);

            """;
        // upload_sessions exists only after this script, so its origin column can be added only
        // from this point on.
        migrateCommand.ExecuteNonQuery();
        EnsureColumn(connection, "files", "origin", "TEXT NULL");
        EnsureColumn(connection, "upload_sessions", "origin", "TEXT NULL");

        // El login con Google se retira por completo (decision vigente 2026-07-10):
        // Google Business
        // Verification exige un sitio web propio, y sin dominio no se puede
        // completar. Hasta tenerlo solo quedan el correo con codigo, el perfil
        // y la aprobacion manual.
        // Retiradas las columnas users.google_subject, su indice unico y la
        // configuracion auth.google.*. DropColumnIfExists usa sintaxis
        // compatible con SQLite 3.26.
        using (var drop = connection.CreateCommand())
        {
            // The index is dropped first because SQLite refuses to drop an indexed column. The
            // second statement removes every settings row whose key starts with 'auth.google.'.
            drop.CommandText = "DROP INDEX IF EXISTS idx_users_google_subject_unique;\n" +
                "DELETE FROM settings WHERE key LIKE 'auth.google.%';";
            drop.ExecuteNonQuery();
        }

        // Does nothing when the column is already gone, so repeat runs skip it.
        DropColumnIfExists(connection, "users", "google_subject");

        using (var versionCommand = connection.CreateCommand())
        {
            // Always writes 11, whatever was read at the start, so later reads through
            // GetUserVersion return 11.
            versionCommand.CommandText = $"PRAGMA user_version = {11}";
            versionCommand.ExecuteNonQuery();
        }

        // Cuentas registradas o desactivadas antes de v8. La migración es idempotente y no
        // se repite: una cuenta vuelta a revisar deliberadamente conserva su estado.
        if (version < 9)
        {
            // Decided by the version read at the start, so it runs once, on files that were below
            // 9 before this run. A fresh file reads 0 but has no users yet, so both updates change
            // nothing. For a version-8 file, an account with is_active 0 and status 'active'
            // becomes 'blocked', and a NULL profile_completed_at takes that row's created_at.
            using var command = connection.CreateCommand();
            command.CommandText = """
                -- v8: las cuentas desactivadas pasan a bloqueadas para distinguirlas
                -- de una aprobacion pendiente. Es idempotente.
                UPDATE users SET status = 'blocked' WHERE is_active = 0 AND status = 'active';

                -- v9: las cuentas existentes ya se consideraban completas; solo los
                -- registros nuevos de Android quedan pendientes de confirmar perfil.
                UPDATE users
                SET profile_completed_at = COALESCE(created_at, $now)
                WHERE profile_completed_at IS NULL;
                """;
            // Used only when a row's created_at is NULL. The timestamp is fixed once for every row
            // this statement updates.
            command.Parameters.AddWithValue("$now", DbExtensions.Fmt(DateTimeOffset.UtcNow));
            command.ExecuteNonQuery();
        }
    }

    private static void DropColumnIfExists(SqliteConnection connection, string table, string column)
    {
        var exists = false;
        using (var info = connection.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(\"" + table + "\")";
            using var reader = info.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }
        if (!exists) return;
        using var command = connection.CreateCommand();
        // Runs only when the column was found, so calling this again after a drop is a no-op.
        command.CommandText = $"ALTER TABLE \"{table}\" DROP COLUMN \"{column}\"";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the column only when table_info does not list it, so repeat calls do nothing. If the
    /// table itself is missing, no row matches, and the ALTER TABLE then throws SqliteException.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        using (var info = connection.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(\"" + table + "\")";
            using var reader = info.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }

        using var command = connection.CreateCommand();
        // The definition text is inserted as given, so it must carry the type, the constraints and
        // any DEFAULT. A NOT NULL definition without a default would fail on a table that already
        // has rows.
        command.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns 11 after Initialize has run. On a file never initialized, Open creates it empty and
    /// SQLite reports 0.
    /// </summary>
    public int GetUserVersion()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public void BackupTo(string destinationPath)
    {
        // GetDirectoryName gives an empty string for a bare file name and null for a root path.
        // Both skip directory creation, and a relative destination resolves against the working
        // directory.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        using var source = Open();
        // The destination has pooling off, so disposing it closes the backup file right away.
        var destinationConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        using var destination = new SqliteConnection(destinationConnectionString);
        destination.Open();
        // Uses SQLite's online backup to copy every page of the open source database into the
        // destination. Any existing content in the destination file is replaced.
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Clears the pools of every Microsoft.Data.Sqlite connection string in the process, not only
    /// this database's. After this call, idle pooled connections no longer hold iris.db open.
    /// </summary>
    public static void ClearPools() => SqliteConnection.ClearAllPools();
}
