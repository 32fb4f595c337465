/*
 * Uninstalls the client after confirmation. It refuses when the client can't update itself, asks
 * whether to also delete local data, closes other running copies of the client, removes autostart,
 * the shortcuts and the uninstall entry, and schedules deletion of the install folder through a
 * hidden PowerShell loop, since the running program still holds that folder. Returns 0 when
 * uninstalled and 1 when refused or cancelled. Each removal step is wrapped so that one failure
 * doesn't stop the rest.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Core.Installation;

namespace SyneVia.Client.Services;

/// <summary>Desinstala SYNEVIA para PC de esta PC.</summary>
public static class ClientUninstaller
{
	public static int Run()
	{
		// A client that can't update itself is, per the message, one installed together with the
		// core, so nothing is removed here.
		if (!ClientUpdater.CanSelfUpdate)
		{
			MessageBox.Show("Este SYNEVIA para PC se instaló junto con IRIS Núcleo. Se quita al desinstalar SYNEVIA " +
				"desde «Aplicaciones» de Windows.", "SYNEVIA para PC", MessageBoxButton.OK, MessageBoxImage.Information);
			return 1;
		}
		if (MessageBox.Show("¿Desinstalar SYNEVIA para PC de esta PC?\n\n" +
			"Tus archivos siguen en el núcleo: no se borra nada de allí.",
			"SYNEVIA para PC", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			return 1;
		// Answering yes also deletes the whole settings folder, including the session and the
		// caches.
		var deleteData = MessageBox.Show("¿Borrar también lo que este programa guardó en esta PC?\n\n" +
			"La sesión iniciada, los núcleos vinculados, las carpetas que se copiaban solas y la caché de miniaturas y música.\n\n" +
			"Si vas a volver a instalarlo, elige «No».",
			"SYNEVIA para PC", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

		CloseOtherClients();

		Try(() => ClientInstall.RemoveAutostartFor(ClientInstall.Executable));
		Try(() => File.Delete(ClientInstall.DesktopShortcutPath));
		Try(() => File.Delete(ClientInstall.StartMenuShortcutPath));
		Try(ClientInstall.RemoveUninstall);
		if (deleteData) Try(() => Directory.Delete(ClientSettings.Folder, recursive: true));

		ScheduleFolderRemoval(ClientInstall.Root);
		MessageBox.Show("Se desinstaló SYNEVIA para PC.", "SYNEVIA para PC", MessageBoxButton.OK, MessageBoxImage.Information);
		return 0;
	}

	/// <summary>Pide parar a los demás y espera; si no lo hace, los mata.</summary>
	private static void CloseOtherClients()
	{
		// The trailing backslash keeps the prefix match from catching a sibling folder whose name
		// only starts the same way.
		var folder = Path.GetFullPath(ClientInstall.AppDirectory).TrimEnd('\\') + '\\';
		var others = new List<Process>();
		foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientInstall.ExecutableName)))
		{
			string? path = null;
			try { path = process.MainModule?.FileName; }
			catch { /* no se pudo mirar: se trata como uno de los nuestros */ }
			// Keeps other processes with this name whose executable lies inside the app folder or
			// whose path couldn't be read; the current process is never included.
			if (process.Id != Environment.ProcessId && (path is null || path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))) { others.Add(process); continue; }
			process.Dispose();
		}
		foreach (var process in others)
		{
			try
			{
				// Sets the per-process close event in the local session, if that process created
				// one.
				var name = App.CloseEventPrefix + process.Id;
				if (EventWaitHandle.TryOpenExisting(name, out var closing))
					using (closing) closing.Set();
			}
			catch { /* si no responde, se termina a la fuerza */ }
		}
		// Each process gets up to 15 seconds to exit before its whole process tree is killed.
		foreach (var process in others)
			try { if (!process.WaitForExit(TimeSpan.FromSeconds(15))) process.Kill(entireProcessTree: true); }
			catch { /* ya se cerró por sí sola */ }
			finally { process.Dispose(); }
	}

	/// <summary>La carpeta es la del programa, que seguirá en uso hasta cerrar; se borra sola.</summary>
	private static void ScheduleFolderRemoval(string folder)
	{
		// Only the install root is ever scheduled for removal.
		if (!string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(ClientInstall.Root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
		// Single quotes are doubled for a PowerShell single-quoted literal.
		var path = "'" + folder.Replace("'", "''") + "'";
		// Tries up to 60 times, one second apart, stopping once the folder is gone or deleted,
		// which gives this process time to exit and release it.
		var script = $"for($i=0;$i -lt 60;$i++){{if(-not (Test-Path -LiteralPath {path})){{break}};" +
			$"try{{Remove-Item -LiteralPath {path} -Recurse -Force -ErrorAction Stop;break}}catch{{Start-Sleep -Seconds 1}}}}";
		try
		{
			Process.Start(new ProcessStartInfo("powershell.exe",
				$"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"{script}\"")
			{ UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() })?.Dispose();
		}
		catch { /* queda la carpeta */ }
	}

	private static void Try(Action action) { try { action(); } catch { /* mejor quitar lo que se pueda */ } }
}
