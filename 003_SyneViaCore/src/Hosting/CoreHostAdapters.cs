/*
 * Platform pieces the hosting program hands to IrisCoreHost.Create: the protector for
 * authentication codes, the thumbnail engine, the file metadata reader and the music tag reader.
 * Only the code protector is required and it has a default that keeps its HMAC key in Settings,
 * protected by the settings' secret protector; the others stay off when left null.
 */
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using SyneVia.Core.Services;

namespace SyneVia.Core.Hosting;

public sealed class CoreHostAdapters
{
    public Func<SettingsService, AuthCodeProtector> CreateCodeProtector { get; init; } = CreateDefaultCodeProtector;

    /// <summary>Builds the thumbnail engine shared by the Core and the LAN server.</summary>
    public Func<IrisPaths, SettingsService, IThumbnailProvider>? CreateThumbnails { get; init; }

    public IFileMetadataReader? Metadata { get; init; }

    /// <summary>Reads tags from a physical audio file; installed as MusicService.TagReader.</summary>
    public Func<string, MusicTags>? MusicTagReader { get; init; }

    /// <summary>
    /// Reuses the key stored under auth.code.key_protected, or creates and stores one the first
    /// time, so codes issued before a restart still verify afterwards.
    /// </summary>
    public static AuthCodeProtector CreateDefaultCodeProtector(SettingsService settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var stored = settings.GetUnprotected(SettingsService.KeyAuthCodeKeyProtected);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            try
            {
                var key = Convert.FromBase64String(stored);
                if (key.Length >= 32)
                    return new AuthCodeProtector(key);
            }
            catch (FormatException) { }
        }
        var created = AuthCodeProtector.GenerateKey();
        settings.SetProtected(SettingsService.KeyAuthCodeKeyProtected, Convert.ToBase64String(created));
        return new AuthCodeProtector(created);
    }
}
