/*
 * Plain data shapes for the installer: a progress record and a plan listing every path an
 * uninstall wipe could touch, with flags saying what it will delete. Whether the plan may run
 * depends only on whether any blocker has been recorded.
 */
namespace SyneVia.Launcher;

/// <summary>Progress reported while installing.</summary>
public sealed record InstallProgress(int Percent, string Status, string Detail);

/// <summary>Everything an uninstall wipe would remove, listed before the prompt.</summary>
public sealed class WipePlan
{
    public string InstallRoot { get; set; } = string.Empty;
    public string AppDirectory { get; set; } = string.Empty;
    public string InstalledLauncher { get; set; } = string.Empty;
    public string BootstrapPath { get; set; } = string.Empty;
    public string DataDirectory { get; set; } = string.Empty;
    public string StorageRoot { get; set; } = string.Empty;
    public string BackupDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty so callers can add backup paths without a null check.
    /// </summary>
    public List<string> BackupFiles { get; set; } = new();
    public bool AppDirectoryIsIris { get; set; }
    public bool DatabaseReadFailed { get; set; }
    public bool DeleteDataDirectory { get; set; }
    public bool DeleteStorageRoot { get; set; }
    /// <summary>Reasons the wipe must be refused outright rather than proceed.</summary>
    public List<string> Blockers { get; set; } = new();
    /// <summary>
    /// Unlike Blockers, warnings never affect CanExecute.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
    /// <summary>False whenever any blocker has been recorded.</summary>
    public bool CanExecute => Blockers.Count == 0;
}
