/*
 * Gives remote files the usual local actions: each action first gets a cached local copy through
 * ClientSession.LocalCopyAsync, then hands that path to Windows to open it, offer the Open With
 * chooser, reveal it in Explorer or put it on the clipboard. The private LocalCopyAsync is the
 * shared funnel: a directory yields null, and any failure to download is turned into null,
 * reported to the user unless quiet is set. Each action goes no further for an item that got no
 * path back.
 */
using System.Diagnostics;
using System.Windows;
using SyneVia.Client.Api;

namespace SyneVia.Client.Services;

/// <summary>
/// Los archivos remotos "en su sitio": cada elemento se baja a una copia local (caché) y se entrega a
/// Windows con sus propias aplicaciones. El menú contextual de Windows no trata con dispositivos
/// remotos sin extensiones del shell; estas acciones son su versión real.
/// </summary>
internal static class FileShell
{
    /// <summary>«Abrir»: la aplicación predeterminada de Windows para ese archivo.</summary>
    public static async Task OpenDefaultAsync(ClientSession session, FileItem item, Guid? shareId = null)
    {
        var path = await LocalCopyAsync(session, item, shareId);
        if (path is null)
        {
            return;
        }

        try
        {
            // UseShellExecute lets Windows pick the application registered for the file type. A
            // Win32Exception, for instance when no application is associated, falls back to the
            // Open With chooser; other errors are reported.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            OpenWithDialog(path);
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo abrir el archivo.", ex);
        }
    }

    /// <summary>«Abrir con…»: el selector de aplicaciones de Windows.</summary>
    public static async Task OpenWithAsync(ClientSession session, FileItem item, Guid? shareId = null)
    {
        var path = await LocalCopyAsync(session, item, shareId);
        if (path is not null)
        {
            OpenWithDialog(path);
        }
    }

    /// <summary>«Mostrar en el Explorador»: baja el archivo (o reutiliza la copia en caché) y lo selecciona.</summary>
    public static async Task ShowInExplorerAsync(ClientSession session, FileItem item, Guid? shareId = null)
    {
        if (item.IsDirectory)
        {
            // Las carpetas viven en el núcleo: no hay copia local (va con "Descargar").
            UiNotifications.Info("Las carpetas viven en el núcleo. Usa «Descargar» para tener una copia en esta PC.");
            return;
        }

        var path = await LocalCopyAsync(session, item, shareId);
        if (path is not null)
        {
            Ui.OpenInExplorer(path);
        }
    }

    /// <summary>
    /// «Copiar»: deja las copias en el portapapeles como archivos de verdad, para pegarlas en el
    /// Explorador o en cualquier programa (Ctrl+V), como si se hubieran copiado en esta PC.
    /// </summary>
    public static async Task CopyToClipboardAsync(
        ClientSession session, IEnumerable<FileItem> items, Guid? shareId = null)
    {
        // Folders are dropped without a message; the user is told only when nothing else is left.
        var selected = items.Where(i => !i.IsDirectory).ToList();
        if (selected.Count == 0)
        {
            UiNotifications.Info("Solo se pueden copiar archivos sueltos. Para una carpeta, usa «Descargar».");
            return;
        }

        // A notice appears only when the wait may be noticeable: several files, or one file over
        // 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes).
        if (selected.Count > 1 || selected[0].Size > 20L * 1024 * 1024)
        {
            UiNotifications.Info(selected.Count == 1
                ? "Bajando el archivo para copiarlo…"
                : $"Bajando {selected.Count} archivos para copiarlos…");
        }

        var paths = new System.Collections.Specialized.StringCollection();
        foreach (var item in selected)
        {
            // With quiet set, a file that fails to download is left out without its own error
            // message; only when every file fails is an error shown below.
            var path = await LocalCopyAsync(session, item, shareId, quiet: true);
            if (path is not null)
            {
                paths.Add(path);
            }
        }

        if (paths.Count == 0)
        {
            UiNotifications.Error("No se pudo bajar el archivo para copiarlo.");
            return;
        }

        try
        {
            // The clipboard gets the local cache paths as a file drop list, so pasting copies
            // those cached files.
            Clipboard.SetFileDropList(paths);
            UiNotifications.Success(paths.Count == 1
                ? "Archivo copiado. Pégalo donde quieras con Ctrl+V."
                : $"{paths.Count} archivos copiados. Pégalos donde quieras con Ctrl+V.");
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo copiar al portapapeles.", ex);
        }
    }

    /// <summary>La copia en caché del elemento, bajándola del núcleo si hace falta (null si no se pudo).</summary>
    private static async Task<string?> LocalCopyAsync(
        ClientSession session, FileItem item, Guid? shareId, bool quiet = false)
    {
        if (item.IsDirectory)
        {
            return null;
        }

        try
        {
            // Any exception, cancellation included, becomes null here; the caller only checks for
            // null.
            return await session.LocalCopyAsync(item, shareId);
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                UiNotifications.ReportError($"No se pudo bajar «{item.Name}» del núcleo.", ex);
            }
            return null;
        }
    }

    private static void OpenWithDialog(string path)
    {
        try
        {
            // rundll32 running shell32's OpenAs_RunDLL shows the Windows Open With chooser for the
            // given path.
            Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path)
            {
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo abrir el selector de aplicaciones de Windows.", ex);
        }
    }
}
