/*
 * Persists the client's settings as indented JSON in a per-user folder. They are loaded once into
 * Current and rewritten in full by Save. Each SavedServer entry holds a known server's address,
 * certificate fingerprint and DPAPI-protected refresh token. FolderBackupRule entries tie local
 * folders to one server through ServerId. Remember upserts servers by ServerId and saves at once,
 * and Protect and Unprotect convert refresh tokens to and from their stored form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;

using SyneVia.Core.Configuration;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace SyneVia.Client.Api;

/// <summary>Un núcleo de SYNEVIA que esta PC ya conoce y puede encontrar sola.</summary>
public sealed class SavedServer
{
    /// <summary>
    /// The stable key used by Find, Remember and FolderBackupRule.ServerId; BaseUrl may change
    /// while this stays.
    /// </summary>
    public Guid ServerId { get; set; }
    public string Name { get; set; } = "SYNEVIA";
    /// <summary>Última dirección con la que respondió.</summary>
    public string BaseUrl { get; set; } = string.Empty;
    /// <summary>Huella del certificado TLS (SHA-256). Sin ella no nos fiamos del certificado.</summary>
    public string? FingerprintSha256 { get; set; }
    public bool IsLocal { get; set; }
    /// <summary>Nombre con el que entró la última vez, para volver a abrir su sesión.</summary>
    public string? LastUsername { get; set; }
    /// <summary>Token de actualización, protegido con DPAPI. La contraseña no se guarda nunca.</summary>
    public string? ProtectedRefreshToken { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}

/// <summary>
/// Carpetas de esta PC que el cliente manda solas cada cierto tiempo. Van atadas a un servidor concreto,
/// para que nunca se mezclen las copias de un núcleo con las de otro.
/// </summary>
public sealed class FolderBackupRule
{
    /// <summary>
    /// A new rule gets a fresh id; a deserialized rule keeps its stored one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Servidor de IRIS al que se mandan estas carpetas. Sin él no hay a quién subirlas.</summary>
    public Guid ServerId { get; set; }
    public string LocalFolder { get; set; } = string.Empty;
    /// <summary>Carpeta del almacén de IRIS donde cae la copia, dentro del espacio del propietario.</summary>
    public string TargetFolder { get; set; } = "Copias de esta PC";
    public bool Enabled { get; set; } = true;
    /// <summary>Tipos permitidos, separados por coma ("*.txt, *.jpg"). Vacío = todos los archivos.</summary>
    public string? FileTypes { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
    public string? LastResult { get; set; }
}

/// <summary>Ajustes del cliente Windows. Se guardan en %LocalAppData% (cada usuario lleva los suyos).</summary>
public sealed class ClientSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // Protección local de los tokens; no sustituye al cifrado del servidor.
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SYNEVIA cliente de PC");

    /// <summary>
    /// For example %LocalAppData%\SYNEVIA\Cliente, which holds cliente.json and its temporary
    /// copy.
    /// </summary>
    public static string Folder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYNEVIA", "Cliente");

    private static string FilePath => System.IO.Path.Combine(Folder, "cliente.json");

    private static ClientSettings? _current;

    /// <summary>
    /// Loaded on first access and reused afterwards; changes stay in memory until Save is called.
    /// </summary>
    public static ClientSettings Current => _current ??= Load();

    /// <summary>Último servidor con el que abrió sesión (para la ventana de bienvenida).</summary>
    public Guid? LastServerId { get; set; }

    /// <summary>Identificador estable de esta PC (no identifica hardware concreto).</summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Aviso de que la app sigue en la bandeja mostrado una vez.</summary>
    public bool TrayNoticeShown { get; set; }

    /// <summary>Tema visual: "Dark" (oscuro) o "Light" (claro).</summary>
    public string Theme { get; set; } = "Dark";

    /// <summary>Núcleos ya conocidos. Aquí está la confianza: huella del certificado y datos guardados.</summary>
    public List<SavedServer> Servers { get; set; } = new();

    /// <summary>Carpetas que se suben solas y a qué servidor.</summary>
    public List<FolderBackupRule> FolderBackups { get; set; } = new();

    /// <summary>Cada cuántos minutos se mandan esas carpetas.</summary>
    public int FolderBackupMinutes { get; set; } = 30;

    /// <summary>
    /// Si al cerrar la ventana la app se queda viva en la bandeja (y las carpetas se siguen
    /// mandando solas). Por defecto sí.
    /// </summary>
    public bool KeepRunningInTray { get; set; } = true;

    /// <summary>Mostrar el aviso-burbuja de Valneno.</summary>
    public bool ValnenoBubble { get; set; } = true;

    /// <summary>Posición guardada de la burbuja de Valneno.</summary>
    public string? ValnenoBubblePosition { get; set; }

    /// <summary>
    /// Bienvenidas de dueño de cada servidor ya mostradas en esta PC,
    /// para no repetirlas.
    /// </summary>
    public Dictionary<string, string> ValnenoGreeted { get; set; } = new();

    /// <summary>
    /// A missing or unreadable file yields defaults that are written at once, so the generated
    /// DeviceId stays the same on the next start. A file holding JSON null returns defaults without
    /// writing.
    /// </summary>
    private static ClientSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(FilePath))
                return JsonSerializer.Deserialize<ClientSettings>(System.IO.File.ReadAllText(FilePath), JsonOptions) ?? new();
        }
        catch
        {
            // Fichero ilegible: empezamos desde cero en vez de negarnos a arrancar.
        }
        
        ClientSettings settings = new();
        settings.Save();
        return settings;
    }

    public void Save()
    {
        // The static lock serializes writes from any instance in this process. Writing a temporary
        // file and then moving it over cliente.json leaves the previous file intact if writing
        // fails.
        lock (JsonOptions)
        {
            System.IO.Directory.CreateDirectory(Folder);
            string tempPath = FilePath + ".tmp";
            System.IO.File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
            System.IO.File.Move(tempPath, FilePath, overwrite: true);
        }
    }

    /// <summary>Busca un servidor por identificador estable (es lo que permite seguirlo entre direcciones IP).</summary>
    public SavedServer? Find(Guid serverId) => Servers.FirstOrDefault(s => s.ServerId == serverId);

    /// <summary>
    /// Matching is by ServerId. A new server is appended as given. A known one takes the new name,
    /// address and local flag, and keeps its old fingerprint when the new one is null. It also
    /// keeps its username, token and last-use time. Callers should continue with the returned,
    /// stored instance. Every call saves.
    /// </summary>
    public SavedServer Remember(SavedServer server)
    {
        SavedServer? existing = Find(server.ServerId);
        if (existing == null)
        {
            Servers.Add(server);
            existing = server;
        }
        else
        {
            existing.Name = server.Name;
            existing.BaseUrl = server.BaseUrl;
            existing.FingerprintSha256 = server.FingerprintSha256 ?? existing.FingerprintSha256;
            existing.IsLocal = server.IsLocal;
        }
        Save();
        return existing;
    }

    /// <summary>
    /// Encrypts with DPAPI for the current Windows user plus fixed entropy, then Base64-encodes the
    /// result. Null or empty input gives null.
    /// </summary>
    public static string? Protect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Any failure, such as invalid Base64 or data protected by another user, returns null, which
    /// callers treat like having no saved token.
    /// </summary>
    public static string? Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return null;
        }
    }
}
