/*
 * Backs up local folders one way to the server using two dispatcher timers: a one-shot about two
 * minutes after construction, started only if some rule for this server is enabled, and a
 * repeating one every FolderBackupMinutes, at least 5. Each pass takes the enabled rules in turn,
 * lists the matching files and compares each file's size and write-time stamp with a JSON journal
 * kept per rule. When an already uploaded file has changed, its remote copy is trashed first; then
 * an upload is queued through TransferManager. Once all transfers end, stamps are kept only for
 * successes, the journal is saved, and the result and time are written to the rule.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using SyneVia.Client.Api;

namespace SyneVia.Client.Services;

/// <summary>
/// Copias de carpetas de este PC, subidas al núcleo en cuanto hay algo nuevo o cambiado. Es copia de
/// una sola dirección, no sincronización: no borra en el núcleo lo que se borre aquí, y un archivo
/// modificado se sustituye por su versión de esta PC (el antiguo va antes a la papelera remota). El
/// estado son los tamaños y fechas de lo ya subido, en un diario local; el borrado de una regla desde
/// Ajustes también borra el suyo.
/// </summary>
public sealed class FolderBackupService : IDisposable
{
    private readonly IrisApi _api;
    private readonly Guid _serverId;
    private readonly TransferManager _transfers;
    /// <summary>
    /// Repeating timer; its interval is set only in the constructor and in UpdateInterval, so
    /// UpdateInterval has to be called after the setting changes.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Stops itself on its first tick, so it fires once per service.
    /// </summary>
    private readonly DispatcherTimer _firstRunTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private bool _running;

    public FolderBackupService(IrisApi api, Guid serverId, TransferManager transfers)
    {
        _api = api;
        _serverId = serverId;
        _transfers = transfers;
        // Clamped to at least 5 minutes: a setting of 3 or 0 gives 5, a setting of 30 gives 30.
        _timer.Interval = TimeSpan.FromMinutes(Math.Max(5, ClientSettings.Current.FolderBackupMinutes));
        // A tick that comes during a running pass returns at once through the _running check; it
        // is not queued.
        _timer.Tick += async (_, _) => await RunAllAsync();
        _timer.Start();
        _firstRunTimer.Tick += async (_, _) => { _firstRunTimer.Stop(); await RunAllAsync(); };
        // Rules are checked only here; a rule enabled later waits for the repeating timer.
        if (Rules.Any(r => r.Enabled))
        {
            _firstRunTimer.Start(); // Arranque, cuando ya hay red
        }
    }

    public bool IsRunning => _running;

    /// <summary>Se dispara al empezar/acabar una pasada, para refrescar la ventana de transferencias.</summary>
    public event Action? Changed;

    public IEnumerable<FolderBackupRule> Rules =>
        ClientSettings.Current.FolderBackups.Where(r => r.ServerId == _serverId);

    public void UpdateInterval() =>
        _timer.Interval = TimeSpan.FromMinutes(Math.Max(5, ClientSettings.Current.FolderBackupMinutes));

    /// <summary>Una pasada por todas las carpetas activas (también desde el botón "Ejecutar ahora").</summary>
    public async Task RunAllAsync()
    {
        // Re-entrancy guard: a tick or a Run now click during a pass is dropped, not queued.
        if (_running)
        {
            return;
        }
        _running = true;
        Changed?.Invoke();
        try
        {
            // ToList takes a snapshot, so the rule list can change during the awaits without
            // breaking the loop; rules run one after another, never in parallel.
            foreach (var rule in Rules.Where(r => r.Enabled).ToList())
            {
                await RunAsync(rule);
            }
        }
        finally
        {
            _running = false;
            Changed?.Invoke();
        }
    }

    private async Task RunAsync(FolderBackupRule rule)
    {
        try
        {
            if (!Directory.Exists(rule.LocalFolder))
            {
                // Thrown only to reach the catch below, which stores the message as the rule's
                // LastResult.
                throw new DirectoryNotFoundException("La carpeta ya no existe en esta PC.");
            }

            var state = LoadState(rule.Id);
            var types = ParseTypes(rule.FileTypes);
            var root = Path.GetFullPath(rule.LocalFolder);
            var baseName = new DirectoryInfo(root).Name;
            // Remote layout is TargetFolder/<local folder name>/<relative path>: with target
            // Backups, C:\Data\Docs\a\b.txt goes to the remote folder Backups/Docs/a.
            var remoteRoot = CombineRemote(rule.TargetFolder, baseName);

            var pending = new List<(TransferItem Item, string Relative, string Stamp)>();
            // Hidden and system files and unreadable folders are skipped rather than failing the
            // whole pass.
            foreach (var file in Directory.EnumerateFiles(
                         root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System }))
            {
                // An empty type list takes every file. Otherwise the extension without its dot
                // must be listed, compared case-insensitively; a file without an extension gives
                // an empty string, which ParseTypes never puts in the set.
                if (types.Count > 0 && !types.Contains(Path.GetExtension(file).TrimStart('.')))
                {
                    continue;
                }

                var info = new FileInfo(file);
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                // A 1,024-byte file gives a stamp like 1024|<ticks>; a change to either size or
                // write time marks the file for upload again.
                var stamp = $"{info.Length}|{info.LastWriteTimeUtc.Ticks}";
                // A file missing from the journal, new or with its journal lost, leaves previous
                // null, so it is uploaded without trashing anything.
                if (state.TryGetValue(relative, out var previous) && previous == stamp)
                {
                    continue; // Ya está subido tal cual
                }

                var folder = Path.GetDirectoryName(relative)?.Replace('\\', '/');
                var remoteFolder = string.IsNullOrEmpty(folder) ? remoteRoot : CombineRemote(remoteRoot, folder);
                if (previous is not null)
                {
                    // Sustituye: el viejo va antes a la papelera.
                    try
                    {
                        // The old file is trashed before the upload is queued. Only a 404 is
                        // tolerated; any other error ends the rule through the outer catch, and
                        // its journal is not saved for this pass.
                        await IrisEndpoints.TrashFileAsync(_api, CombineRemote(remoteFolder, info.Name));
                    }
                    catch (IrisApiException ex) when (ex.Status == 404)
                    {
                        // Ya no estaba en el núcleo
                    }
                }

                // Uploads are queued here and awaited only after the whole folder has been listed.
                pending.Add((_transfers.Upload(file, remoteFolder, overwrite: true), relative, stamp));
            }

            var failed = 0;
            foreach (var upload in pending)
            {
                // Only Done or Skipped record the new stamp; failed files keep their old stamp, or
                // none, and are retried on the next pass.
                var final = await upload.Item.Finished;
                if (final is TransferState.Done or TransferState.AlreadyThere)
                {
                    state[upload.Relative] = upload.Stamp;
                }
                else
                {
                    failed++;
                }
            }

            // Saved even when some uploads failed, so the successes are not uploaded again.
            SaveState(rule.Id, state);
            // With 5 pending and 2 failed the result reads that 3 were copied and 2 failed.
            rule.LastResult = pending.Count == 0
                ? "Todo estaba copiado."
                : failed == 0
                    ? $"Se copiaron {pending.Count} archivo(s)."
                    : $"Se copiaron {pending.Count - failed} y fallaron {failed}; se reintentará.";
        }
        catch (Exception ex)
        {
            rule.LastResult = "Error: " + Ui.Describe(ex);
        }
        // Time and settings are saved on both the success and the error path.
        rule.LastRunAt = DateTimeOffset.Now;
        ClientSettings.Current.Save();
    }

    /// <summary>
    /// Splits on semicolons, commas and spaces and strips a leading * and dot, so "*.JPG; .png,txt"
    /// becomes {jpg, png, txt}.
    /// </summary>
    public static HashSet<string> ParseTypes(string? text) =>
        (text ?? string.Empty).Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant())
            .Where(t => t.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trims slashes from the ends of both parts and drops empty parts: ("", "Docs") gives "Docs"
    /// and ("/Backups/", "Docs") gives "Backups/Docs".
    /// </summary>
    private static string CombineRemote(string a, string b) =>
        string.Join('/', new[] { a, b }.Select(p => p.Trim('/', '\\')).Where(p => p.Length > 0));

    /// <summary>
    /// One journal per rule, in a Copias folder under ClientSettings.Folder, named by the rule id
    /// in 32-digit N format.
    /// </summary>
    private static string StatePath(Guid ruleId) =>
        Path.Combine(ClientSettings.Folder, "Copias", ruleId.ToString("N") + ".json");

    private static Dictionary<string, string> LoadState(Guid ruleId)
    {
        try
        {
            var path = StatePath(ruleId);
            if (File.Exists(path))
            {
                // Keys are '/'-separated relative paths and values are stamps; a null result also
                // gives an empty journal.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
            }
        }
        catch
        {
            // Estado corrupto: vuelve a copiarse todo (se sobrescribe archivo a archivo).
        }
        return [];
    }

    private static void SaveState(Guid ruleId, Dictionary<string, string> state)
    {
        var path = StatePath(ruleId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole journal is rewritten on each pass.
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }

    /// <summary>Al borrar la regla desde Ajustes: se olvidan sus estados.</summary>
    public static void ForgetState(Guid ruleId)
    {
        try
        {
            // Errors are ignored; the rule's removal from settings does not depend on this.
            File.Delete(StatePath(ruleId));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only stops both timers; a pass already running goes on to its end.
    /// </summary>
    public void Dispose()
    {
        _firstRunTimer.Stop();
        _timer.Stop();
    }
}
