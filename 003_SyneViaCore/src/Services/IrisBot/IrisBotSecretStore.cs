/*
 * Keeps named secrets as DPAPI-protected, base64-encoded blobs in a JSON file under the "secretos"
 * object, in a directory supplied by a callback. Read loads the whole file and decrypts one entry,
 * while Save and Delete do a read-modify-write under a lock and then replace the file. Without
 * Windows or a directory, reads yield null and nothing is written. Static helpers clean a pasted
 * token, check its shape and ask Discord's users/@me endpoint whether it is accepted.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SyneVia.Core.Services.IrisBot;

/// <summary>
/// Secretos de Iris Bot guardados a nivel de usuario de Windows con DPAPI
/// (<see cref="System.Security.Cryptography.ProtectedData"/> con ámbito del usuario).
/// El disco sólo guarda blobs que únicamente esa cuenta de Windows puede descifrar.
/// </summary>
public sealed partial class IrisBotSecretStore
{
    public const string DiscordToken = "discord_token";
    public const string RconPassword = "rcon_password";

    public const string FileName = "secretos.dat";

    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes; blobs written with other bytes fail
    /// to decrypt, and Read then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("IrisBot::secretos::v1");
    /// <summary>
    /// Shared by every check; after 8 seconds the request ends with TaskCanceledException, which
    /// CheckDiscordTokenAsync maps to Unknown.
    /// </summary>
    private static readonly HttpClient Discord = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Called on every path lookup, so the store follows the current directory and stays inert
    /// while it returns null.
    /// </summary>
    private readonly Func<string?> _dataDirectory;
    /// <summary>
    /// Serializes Save and Delete on this instance so two writers don't each load the old file and
    /// drop the other's change; Read does not take it.
    /// </summary>
    private readonly object _gate = new();

    public IrisBotSecretStore(Func<string?> dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    private string? FilePath
    {
        get
        {
            var directory = _dataDirectory();
            // A null path makes ReadAll empty and Delete a no-op, while Save throws.
            return directory is null ? null : Path.Combine(directory, FileName);
        }
    }

    /// <summary>
    /// Decrypts the entry, so it is false for a missing entry and also for one that won't decrypt
    /// under this account.
    /// </summary>
    public bool Has(string name) => Read(name) is not null;

    /// <summary>Devuelve el secreto descifrado.</summary>
    internal string? Read(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A missing entry and an empty stored value both end here as null.
        var protectedBase64 = ReadAll().TryGetValue(name, out var value) ? value : null;
        if (string.IsNullOrEmpty(protectedBase64))
        {
            return null;
        }

        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(protectedBase64), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Se cifró bajo otra cuenta de Windows: para esta cuenta no existe.
            return null;
        }
    }

    public void Save(string name, string value)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Los secretos de Iris Bot solo se pueden guardar en Windows.");
        }

        // Encryption runs before the lock; only the file update is serialized.
        var path = FilePath ?? throw new InvalidOperationException("Iris Bot todavía no está configurado.");
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

        lock (_gate)
        {
            // Reloads inside the lock so entries saved under other names since the last read are
            // kept.
            var secrets = ReadAll();
            secrets[name] = Convert.ToBase64String(protectedBytes);
            WriteAll(path, secrets);
        }
    }

    public void Delete(string name)
    {
        var path = FilePath;
        if (path is null)
        {
            return;
        }

        lock (_gate)
        {
            var secrets = ReadAll();
            // The file is rewritten only when the name existed.
            if (secrets.Remove(name))
            {
                WriteAll(path, secrets);
            }
        }
    }

    /// <summary>
    /// Any unreadable or malformed file gives an empty dictionary, so the next Save writes a file
    /// holding only its own entry.
    /// </summary>
    private Dictionary<string, string> ReadAll()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var path = FilePath;
        if (path is null || !File.Exists(path))
        {
            return result;
        }

        try
        {
            var document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (document?["secretos"] is JsonObject secretos)
            {
                foreach (var (key, value) in secretos)
                {
                    // Entries whose value is not a JSON string are skipped.
                    if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var stored))
                    {
                        result[key] = stored;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Un archivo de secretos dañado no debe tumbar la aplicación; simplemente está vacío.
        }

        return result;
    }

    private static void WriteAll(string path, Dictionary<string, string> secrets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var secretosNode = new JsonObject(secrets.Select(pair =>
            new KeyValuePair<string, JsonNode?>(pair.Key, JsonValue.Create(pair.Value))));
        var document = new JsonObject
        {
            ["version"] = 1,
            ["secretos"] = secretosNode,
        };
        // The content goes to a side file that then replaces the target, so the target is swapped
        // whole rather than left half-written.
        var temp = path + ".tmp";
        File.WriteAllText(temp, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Matches C0 controls, DEL and C1 controls.
    /// </summary>
    [GeneratedRegex("[\\x00-\\x1f\\x7f-\\x9f]")]
    private static partial Regex ControlCharacters();

    /// <summary>Limpia un token pegado: elimina controles y espacios al principio/fin.</summary>
    public static string CleanToken(string value)
    {
        // Controls go first, then outer spaces, then quotes: "  'Bot a.b.c'\n" loses the newline,
        // then the spaces and quotes, and the prefix step below leaves "a.b.c".
        var cleaned = ControlCharacters().Replace(value ?? string.Empty, string.Empty).Trim().Trim('"', '\'').Trim();
        if (cleaned.StartsWith("Bot ", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned[4..].Trim();
        }

        return cleaned;
    }

    /// <summary>
    /// Shape only: a 60-character string with exactly two dots and no space passes; three dots or
    /// 49 characters fail.
    /// </summary>
    public static bool LooksLikeDiscordToken(string token)
    {
        // Los tokens de bot tienen tres partes separadas por puntos (50 <= len <= 120).
        return token.Length is >= 50 and <= 120
               && token.Count(c => c == '.') == 2
               && !token.Contains(' ');
    }

    /// <summary>
    /// Comprueba el token contra Discord. Sólo un 401 confirma que el token está mal; fuera de
    /// línea o ante un error de Discord se admite la comprobación local.
    /// </summary>
    public static async Task<(DiscordTokenCheck Outcome, string? Username)> CheckDiscordTokenAsync(
        string token, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://discord.com/api/v10/users/@me");
            request.Headers.Authorization = new("Bot", token);
            request.Headers.UserAgent.ParseAdd("DiscordBot (https://discord.com, 10) SYNEVIA");
            using var response = await Discord.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 401 marks the token invalid; 403, 429 or a server error give Unknown.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return (DiscordTokenCheck.Invalid, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return (DiscordTokenCheck.Unknown, null);
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The result is Valid even if the body lacks a username, which then stays null.
            var username = document.RootElement.TryGetProperty("username", out var value) ? value.GetString() : null;
            return (DiscordTokenCheck.Valid, username);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (DiscordTokenCheck.Unknown, null);
        }
    }
}
