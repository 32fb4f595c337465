/*
 * Records on disk where the app's install, data, storage, backup and certificate folders are, as
 * indented JSON with enums written by name. Load never throws: a missing file, unreadable text,
 * bad JSON or a literal null all yield a fresh default instance, so callers test IsConfigured
 * rather than null. Save stamps UpdatedAt, writes the full text to a sibling temporary file, then
 * moves it over the target instead of writing the target in place.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneVia.Core.Configuration;

namespace SyneVia.Launcher;

/// <summary>
/// Tiny <c>%LOCALAPPDATA%\SyneVia\bootstrap.json</c>. Holds only the location of the
/// real data, never any data itself.
/// </summary>
public sealed class BootstrapLocal
{
    /// <summary>Where SyneVia's own code is installed (the exe and its bundled files).</summary>
    public string InstallDirectory { get; set; } = string.Empty;
    public RunModeLocal Mode { get; set; }
    public string PortableRoot { get; set; }
    public string DataDirectory { get; set; } = string.Empty;
    public string StorageDirectory { get; set; }
    public string BackupDirectory { get; set; }
    public string CertificateDirectory { get; set; }

    /// <summary>
    /// True when a per-user Setup created this data location for a separately installed app.
    /// </summary>
    public bool ProvisionedByInstaller { get; set; }

    /// <summary>
    /// Version written for diagnostics and upgrades.
    /// </summary>
    public string AppVersion { get; set; } = IrisVersion.Number;
    /// <summary>
    /// A fresh instance, including the fallback returned by Load, carries the time it was created
    /// until Save restamps it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>False until a data directory has been chosen.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(DataDirectory);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyneVia", "bootstrap.json");

    public static string NewInstalledDefaultPath => InstallerSupport.DefaultBootstrapPath;

    public static BootstrapLocal Load(string path)
    {
    // The bare catch turns any read or parse failure into the same empty default as a missing
    // file, so a corrupt file looks unconfigured.
    try { return File.Exists(path) ? JsonSerializer.Deserialize<BootstrapLocal>(File.ReadAllText(path), JsonOptions) ?? new BootstrapLocal() : new BootstrapLocal(); }
    catch { return new BootstrapLocal(); }
    }

    public void Save(string path)
    {
        var folder = Path.GetDirectoryName(path);
    // A bare file name gives no folder part, so no directory is created and the file lands in the
    // working directory.
    if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
        // Stamped before serializing so the saved JSON carries this write's time.
        UpdatedAt = DateTimeOffset.UtcNow;
        // Keeping the temporary file beside the target keeps the final move within the same
        // folder.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Shared by Load and Save; case-insensitive matching lets hand-edited keys with different
    /// casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
