/*
 * Downloads a selection of remote items into a folder the user picks, first building a plan of
 * file-to-local-path pairs and a list of local folders before anything touches the disk.
 * CollectAsync walks selected folders breadth-first, listing the user's own tree in pages or a
 * share's tree when a share id is given, and appends to the same plan and folder list. Nothing is
 * created or queued until the plan is complete and, if folders were selected, confirmed. The
 * naming helpers keep local paths distinct within the batch and away from existing files.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.ViewModels;

/// <summary>
/// Las acciones habituales sobre archivos (descargar, sacar), para cualquier pantalla que los liste.
/// </summary>
public static class FileActions
{
    /// <summary>Pregunta dónde guardar y encola la descarga de cada archivo, con su avance.</summary>
    public static async Task DownloadAsync(ClientSession session, IReadOnlyList<FileItem> items,
        Guid? shareId = null)
    {
        // An empty selection returns before any dialog opens.
        if (items.Count == 0) return;

        var dialog = new OpenFolderDialog { Title = "¿Dónde guardo la descarga?" };

        if (dialog.ShowDialog() != true) return;

        var destination = dialog.FolderName;

        // Los marcados pueden ser carpetas: se recorren para bajar su contenido, conservando la estructura
        List<(FileItem Item, string Local)> plan = [];
        List<string> folders = [];
        // The top-level files and folders share this set, and it ignores case, so "a.txt" and
        // "A.TXT" in one selection get separate paths.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (!item.IsDirectory)
            {
                // Two selected files named "report.pdf" become "report.pdf" and "report (2).pdf",
                // with higher numbers if those names already exist on disk.
                plan.Add((item, UniqueLocal(Path.Combine(destination, SafeName(item.Name)), taken)));
                continue;
            }

            // The top folder is made unique against the disk, so everything collected into it
            // lands in a folder that does not exist yet.
            var localFolder = UniqueLocalFolder(Path.Combine(destination, SafeName(item.Name)), taken);
            folders.Add(localFolder);
            await CollectAsync(session, item.Path, localFolder, shareId, plan, folders);
        }

        var total = plan.Sum(p => p.Item.Size);

        // Bajar una carpeta entera puede ser muchísimo: que no sea por un clic sin más preguntas
        if (items.Any(i => i.IsDirectory) && plan.Count > 0)
        {
            // The prompt appears only when a folder was selected and at least one file was found;
            // declining returns before any folder is created or any transfer is queued.
            var ok = Dialogs.ConfirmDialog.Show(Application.Current?.MainWindow, "Descargar",
                $"Se bajarán {plan.Count} archivo(s) ({Ui.FormatBytes(total)}) a «{destination}».",
                "Descargar", danger: false);

            if (!ok) return;
        }

        // Folders are created only after confirmation, so empty folders still appear even when the
        // plan has no files.
        foreach (var folder in folders) Directory.CreateDirectory(folder);

        foreach (var (item, local) in plan)
            session.Transfers.Download(item.Path, local, item.Size, shareId);

        // A non-empty selection always yields a file or a folder, so one of these two messages is
        // shown.
        if (plan.Count == 0 && folders.Count > 0)
            UiNotifications.Info("Las carpetas estaban vacías: se crearon sin archivos.");
        else if (plan.Count > 0)
            UiNotifications.Info(plan.Count == 1
                ? "«" + plan[0].Item.Name + "» se está descargando. Míralo en Transferencias."
                : $"{plan.Count} archivos se están descargando. Míralos en Transferencias.");
    }

    /// <summary>
    /// Recorre una carpeta remota y sus subcarpetas, anotando qué archivos bajar y qué carpetas crear.
    /// </summary>
    private static async Task CollectAsync(ClientSession session, string remote, string local,
        Guid? shareId, List<(FileItem Item, string Local)> plan, List<string> folders)
    {
        // A queue of pending remote and local folder pairs walks the tree level by level without
        // recursion.
        var pending = new Queue<(string Remote, string Local)>();
        pending.Enqueue((remote, local));

        while (pending.Count > 0)
        {
            var (folder, target) = pending.Dequeue();
            var children = new List<FileItem>();

            if (shareId is { } id)
            {
                children.AddRange((await IrisEndpoints.ShareFilesAsync(session.Api, id, folder)).Items);
            }
            else
            {
                var offset = 0;
                while (true)
                {
                    var page = await IrisEndpoints.ListAsync(session.Api, folder, limit: 200, offset: offset);
                    children.AddRange(page.Items);
                    // The loop stops on either no more items or an empty page, so a page that
                    // still reports HasMore but has no items cannot loop forever.
                    if (!page.HasMore || page.Items.Count == 0) break;
                    offset += 200;
                }
            }

            // A fresh set per folder is enough, because the enclosing local folder is new and only
            // its own children can collide.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var child in children)
            {
                var name = SafeName(child.Name);
                var path = Path.Combine(target, name);

                // Dos nombres pueden coincidir tras limpiarlos o por mayúsculas
                var n = 2;
                // For example, "a:b.txt" and "a?b.txt" both clean to "a_b.txt", so the second
                // becomes "a_b (2).txt"; a folder gets its number after the whole name.
                while (!taken.Add(path))
                {
                    path = Path.Combine(target, child.IsDirectory
                        ? $"{name} ({n})"
                        : $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
                    n++;
                }

                if (child.IsDirectory)
                {
                    folders.Add(path);
                    pending.Enqueue((child.Path, path));
                }
                else
                {
                    plan.Add((child, path));
                }
            }
        }
    }

    private static string UniqueLocalFolder(string path, HashSet<string> taken)
    {
        var candidate = path;
        var n = 2;
        // Skips names held by an existing folder, an existing file or an earlier item in the
        // batch, so "Photos" becomes "Photos (2)", then "Photos (3)".
        while (Directory.Exists(candidate) || File.Exists(candidate) || !taken.Add(candidate))
            candidate = $"{path} ({n++})";

        return candidate;
    }

    /// <summary>Quita caracteres con los que Windows no admite un nombre.</summary>
    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_', and trailing spaces and dots are trimmed, so a name
        // like "..." ends up empty and becomes "_".
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).TrimEnd(' ', '.');
        return clean.Length == 0 ? "_" : clean;
    }

    /// <summary>
    /// La ruta libre en el destino: varios archivos con el mismo nombre en la misma tanda
    /// no se pisan, y ningún archivo ya existente se sobrescribe.
    /// </summary>
    private static string UniqueLocal(string path, HashSet<string> taken)
    {
        // Starts from a name that is free on disk, then keeps numbering while the batch already
        // holds it. With "a.txt" on disk and two selected files named "a.txt", the first gets "a
        // (2).txt"; the second tries "a (2).txt" again, finds it taken, and gets "a (3).txt".
        var candidate = UniqueLocal(path);
        var dir = Path.GetDirectoryName(path)!;
        // Suffixes are built from the original name, so they never stack as "a (2) (2).txt".
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        var n = 2;
        while (!taken.Add(candidate))
            candidate = UniqueLocal(Path.Combine(dir, $"{name} ({n++}){ext}"));

        return candidate;
    }

    private static string UniqueLocal(string path)
    {
        // Checks only the disk, numbering from 2 until no file has that name.
        if (!File.Exists(path)) return path;

        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
