/*
 * Reads and writes per-user preference values through SettingsService, building each key from a
 * fixed prefix and the user id in hyphenated D form. Upload file types are stored trimmed, with
 * blank input passed on as null, and the voice switch is stored as "1" or "0".
 */
using System;
using SyneVia.Core.Data;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services
{
    /// <summary>
    /// User-scoped preferences stored in the settings table under per-user keys.
    /// </summary>
    public static class UserPreferences
    {
        public const int MaxUploadFileTypesLength = 2000;

        public static string UploadFileTypesKey(Guid userId)
            => $"upload.file_types.{userId:D}";

        public static string ValnenoVoiceKey(Guid userId)
            => $"valneno.voice.{userId:D}";

        public static string? GetUploadFileTypes(SettingsService settings, Guid userId)
            => settings.Get(UploadFileTypesKey(userId), defaultValue: null);

        public static void SetUploadFileTypes(SettingsService settings, Guid userId, string? types)
        {
            // Length is checked before trimming, so 2000 characters of padding around a short list
            // still fails.
            if (types is not null && types.Length > MaxUploadFileTypesLength)
            {
                throw new ArgumentException("La lista de tipos de archivo es demasiado larga.");
            }

            settings.Set(UploadFileTypesKey(userId), string.IsNullOrWhiteSpace(types) ? null : types.Trim());
        }

        public static bool GetValnenoVoice(SettingsService settings, Guid userId)
            => settings.Get(ValnenoVoiceKey(userId), defaultValue: null) == "1";

        public static void SetValnenoVoice(SettingsService settings, Guid userId, bool on)
            => settings.Set(ValnenoVoiceKey(userId), on ? "1" : "0");
    }
}
