/*
 * Defines the client's fixed per-user install layout under local app data, the command-line flags
 * it is launched with and its HKCU registry entries for uninstall and autostart. Root holds the
 * App folder plus sibling update copies named by prefix, and the path checks normalise trailing
 * separators and case before comparing. The file list shipped in a release is turned into
 * de-duplicated relative names and rejected as a whole if any entry could leave the folder or the
 * executable is not listed. All registry writes target the current user hive, so no administrator
 * rights are needed. The Run value holds the quoted executable plus the autostart flag.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace SyneVia.Core.Installation;

/// <summary>
/// Rutas y operaciones del sistema para la app cliente por usuario (sin administrador).
/// </summary>
public static class ClientInstall
{
    public const string ExecutableName = "SyneVia.Client.exe";
    public const string DisplayName = "SYNEVIA para PC";
    public const string FileListName = "cliente-archivos.txt";
    public const string AutostartFlag = "--inicio";
    public const string UninstallFlag = "--desinstalar";
    public const string ApplyUpdateFlag = "--aplicar-actualizacion";
    public const string UpdatedFlag = "--actualizado";
    public const string FolderName = "App";
    /// <summary>
    /// Prefixes of sibling folders of App under Root; IsStagingCopy recognises StagingPrefix.
    /// </summary>
    public const string StagingPrefix = "App.nuevo-";
    public const string PreviousPrefix = "App.anterior-";

    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyneViaCliente";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The Run value is named after DisplayName, so changing that text changes which value every
    /// autostart method reads and writes.
    /// </summary>
    private const string RunValueName = DisplayName;

    /// <summary>
    /// Resolves to %LOCALAPPDATA%\Programs\SYNEVIA Cliente, and App and the shortcuts' target
    /// executable sit beneath it.
    /// </summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "SYNEVIA Cliente");

    public static string AppDirectory => Path.Combine(Root, FolderName);
    public static string Executable => Path.Combine(AppDirectory, ExecutableName);

    public static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "SYNEVIA para PC.lnk");

    public static string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        "Programs",
        "SYNEVIA para PC.lnk");

    /// <summary>¿El directorio dado es la carpeta instalada (App/) verdadera?</summary>
    public static bool IsInstalledCopy(string directory) => SamePath(directory, AppDirectory);

    /// <summary>¿Es una copia temporal de actualización (App.nuevo-*) bajo Root?</summary>
    public static bool IsStagingCopy(string directory)
    {
        // The trailing separator is trimmed so GetDirectoryName returns the real parent; for
        // example ...\SYNEVIA Cliente\App.nuevo-1\ gives parent Root and name App.nuevo-1,
        // which passes.
        string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        string parent = Path.GetDirectoryName(full) ?? string.Empty;
        return SamePath(parent, Root)
               && Path.GetFileName(full).StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lee la lista de archivos del release instalado o <c>null</c> si no hay/invalida.</summary>
    public static IReadOnlyList<string>? ReadFileList(string directory)
    {
        string path = Path.Combine(directory, FileListName);
        // A missing list is reported as null, the same as an invalid one.
        if (!File.Exists(path)) return null;
        try
        {
            return ParseFileList(File.ReadAllLines(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Parsea la lista; <c>null</c> si contiene rutas peligrosas o no incluye el .exe.</summary>
    public static IReadOnlyList<string>? ParseFileList(IEnumerable<string> lines)
    {
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            // Backslashes become forward slashes, so the safety checks and the duplicate set see
            // one form; "sub\a.dll" becomes "sub/a.dll".
            string name = raw.Trim().Replace('\\', '/');
            if (name.Length == 0) continue;
            // Rejects absolute paths, anything with a colon (drive letters or streams), empty
            // segments from doubled or trailing slashes, and "." or ".." segments. One bad line
            // voids the whole list rather than being skipped.
            if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(
                    part => part.Length == 0 || part == "." || part == ".."))
            {
                return null;
            }
            // The first spelling is kept and later case-insensitive duplicates are dropped.
            if (seen.Add(name)) files.Add(name);
        }
        // The executable must appear at the top level under its exact name;
        // "bin/SyneVia.Client.exe" does not count.
        if (!files.Contains(ExecutableName, StringComparer.OrdinalIgnoreCase)) return null;
        return files;
    }

    [SupportedOSPlatform("windows")]
    public static void RegisterUninstall(string version)
    {
        // CreateSubKey opens an existing key or creates it, so repeated registration overwrites
        // the previous values.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, writable: true);
        key.SetValue("DisplayName", DisplayName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "SYNEVIA");
        key.SetValue("InstallLocation", Root);
        key.SetValue("DisplayIcon", Executable);
        // Quoted because the install path contains spaces.
        key.SetValue("UninstallString", $"\"{Executable}\" {UninstallFlag}");
        // These DWORDs tell Windows to hide the modify and repair options for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            long bytes = Directory.EnumerateFiles(AppDirectory, "*", SearchOption.AllDirectories)
                .Sum(file => new FileInfo(file).Length);
            // EstimatedSize is in kilobytes and clamped to int.MaxValue to fit the DWORD;
            // 52,428,800 bytes becomes 51,200.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
        }
        catch
        {
            // El tamaño es solo cosmético.
        }
    }

    [SupportedOSPlatform("windows")]
    public static void RemoveUninstall()
    {
        // Removes the whole key with its values; an absent key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
    }

    [SupportedOSPlatform("windows")]
    public static bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing key, a non-string value or an empty string all count as disabled.
        return key?.GetValue(RunValueName) is string value && value.Length > 0;
    }

    [SupportedOSPlatform("windows")]
    public static void SetAutostart(bool enabled, string executable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            // Overwrites any existing value, even one pointing at a different executable.
            key.SetValue(RunValueName, $"\"{executable}\" {AutostartFlag}");
        }
        else
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>Quita el autoarranque solo si apunta a un ejecutable concreto.</summary>
    [SupportedOSPlatform("windows")]
    public static void RemoveAutostartFor(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A case-insensitive substring match, so any command line that contains the path anywhere
        // is removed.
        if (key?.GetValue(RunValueName) is string value
            && value.Contains(executable, StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>Devuelve la clave Run al ejecutable indicado: solo si ya la tenía
    /// (si el usuario no lo activó, no se crea).</summary>
    [SupportedOSPlatform("windows")]
    public static void RefreshAutostart(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // An absent or empty value returns without creating one; key is null when the Run key
        // itself does not exist.
        if (key?.GetValue(RunValueName) is not string value || value.Length == 0) return;
        string desired = $"\"{executable}\" {AutostartFlag}";
        if (string.Equals(value, desired, StringComparison.OrdinalIgnoreCase)) return;
        // key cannot be null here, because value was read from it.
        key!.SetValue(RunValueName, desired);
    }

    private static bool SamePath(string a, string b)
    {
        // GetFullPath resolves relative paths against the current directory, and trimming makes
        // "App\" equal "App".
        static string Normalize(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path GetFullPath rejects is treated as different from everything.
            return false;
        }
    }
}
