/*
 * Stores, for each product, which of the two shortcut icons the user picked, as a one-word text
 * file under local app data, and pushes that choice into existing .lnk files. Load reads the
 * choice back and falls back to DefaultFor when the file is missing, unreadable or unrecognised;
 * Save writes it. IconLocationFor turns the current choice into an icon location string,
 * preferring the .ico next to the executable. UpdateShortcuts writes that string into matching
 * shortcuts and notifies the shell. It reads the stored choice, so Save must run first for a new
 * pick to show up.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SyneVia.Core.Installation;

/// <summary>
/// Selección persistente del icono del acceso directo (synevia / iris-nucleo), por programa
/// (cliente o núcleo) para soportar ambos icónos en la misma máquina. Igual que el tema y el nombre.
/// Al cambiarlo también se actualizan los accesos del escritorio y del menú Inicio (Windows los
/// cachea) y se refresca el icono en Explorer.
/// </summary>
public static class AppIconChoice
{
    /// <summary>
    /// Product keys used to build the per-product file name. NucleoProduct doubles as the stored
    /// word for the Nucleo icon; for example "nucleo" gives icono-nucleo.txt containing "nucleo".
    /// </summary>
    public const string NucleoProduct = "nucleo";
    public const string ClientProduct = "cliente";

    public const string StorageFile = "synevia.ico";
    public const string NucleoFile = "iris-nucleo.ico";

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYNEVIA");

    /// <summary>
    /// One file per product lets the client and the núcleo keep separate choices on one machine;
    /// for example "cliente" maps to ...\SYNEVIA\icono-cliente.txt.
    /// </summary>
    private static string FilePath(string product) => Path.Combine(Folder, "icono-" + product + ".txt");

    /// <summary>
    /// Any product string other than NucleoProduct, including an unknown one, defaults to the
    /// Storage icon.
    /// </summary>
    public static IrisIcon DefaultFor(string product) => product == NucleoProduct ? IrisIcon.Nucleo : IrisIcon.Storage;

    public static string FileName(IrisIcon icon) => icon == IrisIcon.Nucleo ? NucleoFile : StorageFile;

    public static IrisIcon Load(string product)
    {
        try
        {
            var path = FilePath(product);
            if (File.Exists(path))
            {
                // Trimmed and compared ignoring case, so "Nucleo\r\n" still matches; any other
                // content falls through to the product default.
                var value = File.ReadAllText(path).Trim();
                if (string.Equals(value, NucleoProduct, StringComparison.OrdinalIgnoreCase)) return IrisIcon.Nucleo;
                if (string.Equals(value, "storage", StringComparison.OrdinalIgnoreCase)) return IrisIcon.Storage;
            }
        }
        catch
        {
            // sin selección válida → el icono por defecto
        }

        return DefaultFor(product);
    }

    public static void Save(string product, IrisIcon icon)
    {
        Directory.CreateDirectory(Folder);
        // Writes one of the two words Load recognises. The folder is created first because
        // WriteAllText does not create directories. Unlike Load, failures here propagate to the
        // caller.
        File.WriteAllText(FilePath(product), icon == IrisIcon.Nucleo ? NucleoProduct : "storage");
    }

    /// <summary>Ruta del .ico elegido según el producto ("&lt;archivo&gt;.ico,0") para el acceso directo; si falta, el del .exe.</summary>
    public static string IconLocationFor(string product, string executable)
    {
        // With C:\X\App\SyneVia.Client.exe and Nucleo chosen, this gives
        // C:\X\App\iris-nucleo.ico,0, where ",0" selects the first icon in the file; if that .ico
        // is absent, the executable's own icon is used.
        var ico = Path.Combine(Path.GetDirectoryName(executable) ?? string.Empty, FileName(Load(product)));
        return File.Exists(ico) ? ico + ",0" : executable + ",0";
    }

    /// <summary>
    /// Actualiza la ruta del icono en todos los accesos directos que apuntan a <paramref name="executable"/>
    /// (escritorio y menú Inicio) para reflejar el icono actual, y avisa a Explorer para que se refresque.
    /// Devuelve cuántos se han actualizado. Tolerante a fallos.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int UpdateShortcuts(string product, string executable)
    {
        // Computed once, so every shortcut gets the same string and the equality check further
        // down can skip links that already use it.
        var icon = IconLocationFor(product, executable);
        // Roaming app data holds the pinned taskbar and Start menu folders; only the Start menu
        // folders are searched recursively, because their shortcuts sit in subfolders such as
        // Programs.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        (string Dir, bool Recursive)[] spots =
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), false),
            (Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), true),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), true),
            (Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"), false),
            (Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "StartMenu"), false),
        };

        // WScript.Shell is reached through late-bound COM; if the ProgID is not registered, no
        // shortcut can be read, so the method returns 0 without notifying the shell.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return 0;
        object? shell = null;
        var updated = 0;
        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell is null) return 0;
            dynamic ws = shell;
            foreach (var (dir, recursive) in spots)
            {
                // GetFolderPath can return an empty string for a folder the user lacks, so those
                // entries are skipped.
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                IEnumerable<string> links;
                // ToList forces the enumeration inside the try, so an access error in any
                // subfolder skips that whole location instead of escaping mid-loop.
                try { links = Directory.EnumerateFiles(dir, "*.lnk", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList(); }
                catch { continue; }
                foreach (string link in links)
                {
                    object? shortcut = null;
                    try
                    {
                        shortcut = ws.CreateShortcut(link);
                        dynamic lnk = shortcut!;
                        string target = lnk.TargetPath;
                        // Solo los que apuntan a ESTE programa; nunca tocar la web ni otros accesos.
                        if (!SamePath(target, executable)) continue;
                        string current = lnk.IconLocation;
                        // A link that already carries the icon is neither saved nor counted, so
                        // repeating the call with the same choice returns 0 and sends no
                        // notification.
                        if (string.Equals(current, icon, StringComparison.OrdinalIgnoreCase)) continue;
                        lnk.IconLocation = icon;
                        lnk.Save();
                        updated++;
                    }
                    catch { /* enlace en uso o ilegible: se omite */ }
                    finally
                    {
                        // Each shortcut object is released as soon as it is used, so COM
                        // references do not pile up across many links.
                        if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                    }
                }
            }
        }
        finally
        {
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }

        // SHCNE_ASSOCCHANGED makes Explorer drop its cached icons; it is sent only when at least
        // one link changed.
        if (updated > 0) SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        return updated;
    }

    private static bool SamePath(string a, string b)
    {
        // Shortcuts with an empty target, such as those to non-file items, never match.
        if (string.IsNullOrWhiteSpace(a)) return false;
        // Both paths are made absolute, stripped of a trailing backslash and compared ignoring
        // case; a path that GetFullPath rejects counts as no match.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;
}
