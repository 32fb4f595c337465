/*
 * Where a stored file came from: the kind of source ("pc", "web", "android", "android-backup",
 * "copy"), the device and program, the original path and modification time, the download and
 * referrer addresses and the uploader's network address. It is kept as camelCase JSON in the
 * origin column of files and upload_sessions; field names match the client's FileOrigin record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVia.Core.Services;

public sealed class FileOrigin
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string? Source { get; init; }
    public string? Device { get; init; }
    public string? OriginalPath { get; init; }
    public DateTimeOffset? OriginalModifiedAt { get; init; }
    public string? DownloadUrl { get; init; }
    public string? ReferrerUrl { get; init; }
    public string? Address { get; init; }
    public string? App { get; init; }

    /// <summary>
    /// Origin of a file uploaded from this PC: its full path and write time, and on Windows the
    /// download and referrer addresses that browsers leave in the Zone.Identifier stream.
    /// </summary>
    public static FileOrigin FromLocalFile(string path)
    {
        var fullPath = Path.GetFullPath(path);
        DateTimeOffset? modified = null;
        try { modified = new DateTimeOffset(File.GetLastWriteTimeUtc(fullPath), TimeSpan.Zero); } catch { }
        string? hostUrl = null, referrerUrl = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                foreach (var line in File.ReadLines(fullPath + ":Zone.Identifier"))
                {
                    if (line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) hostUrl = line[8..].Trim();
                    else if (line.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) referrerUrl = line[12..].Trim();
                }
            }
            catch
            {
                // Sin marca de descarga: el archivo no vino de un navegador.
            }
        }
        return new FileOrigin
        {
            Source = "pc",
            Device = Environment.MachineName,
            OriginalPath = fullPath,
            OriginalModifiedAt = modified,
            DownloadUrl = hostUrl,
            ReferrerUrl = referrerUrl,
            App = "SYNEVIA para PC"
        }.Trimmed();
    }

    /// <summary>Null, blank or malformed JSON gives null, so a bad column never breaks a read.</summary>
    public static FileOrigin? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<FileOrigin>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Copy with every text trimmed, blanks turned into null and lengths capped, since most fields
    /// come from the client.
    /// </summary>
    public FileOrigin Trimmed() => new()
    {
        Source = Clip(Source, 32),
        Device = Clip(Device, 128),
        OriginalPath = Clip(OriginalPath, 1024),
        OriginalModifiedAt = OriginalModifiedAt,
        DownloadUrl = Clip(DownloadUrl, 2048),
        ReferrerUrl = Clip(ReferrerUrl, 2048),
        Address = Clip(Address, 64),
        App = Clip(App, 128)
    };

    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
