/*
 * Holds the services opened after login for one server and ties their lifetimes together. The
 * constructor builds transfers, thumbnails, the player (which shares the thumbnail cache) and
 * folder backups over the same authenticated API, and Dispose stops them before disposing that
 * API. It also keeps local copies of opened files in a per-server folder and downloads a file
 * again only when the copy there doesn't match the server's size and modification time.
 */
using System.IO;
using SyneVia.Client.Api;

namespace SyneVia.Client.Services;

/// <summary>
/// Lo que hay abierto tras iniciar sesión.
/// </summary>
public sealed class ClientSession : IDisposable
{
	public ClientSession(IrisApi api, SavedServer server, MeResponse me)
	{
		Api = api;
		Server = server;
		Me = me;
		// Parallel transfers come from the server's settings, or 3 if it sends none.
		Transfers = new TransferManager(api, me.Transfers?.MaxParallel ?? 3);
		Thumbnails = new ThumbnailCache(api, server.ServerId);
		Player = new AudioPlayerService(api, server.ServerId, Thumbnails);
		Backups = new FolderBackupService(api, server.ServerId, Transfers);
	}

	/// <summary>La conexión autenticada: todas las páginas la comparten.</summary>
	public IrisApi Api { get; }

	/// <summary>El servidor al que se entró (identifica el caché local).</summary>
	public SavedServer Server { get; }

	/// <summary>Sesión, permisos y cuota devueltos por el servidor.</summary>
	public MeResponse Me { get; private set; }

	/// <summary>El usuario actual: el de la conexión si lo tiene, si no el de la sesión.</summary>
	public UserDto User => Api.User ?? Me.User;

	/// <summary>
	/// Subidas y descargas.
	/// </summary>
	public TransferManager Transfers { get; }

	/// <summary>
	/// Las miniaturas, compartidas con el reproductor.
	/// </summary>
	public ThumbnailCache Thumbnails { get; }

	/// <summary>
	/// El reproductor de la barra: sigue sonando al cambiar de página, hasta cerrar la sesión.
	/// </summary>
	public AudioPlayerService Player { get; }

	/// <summary>Las carpetas que se copian solas al núcleo.</summary>
	public FolderBackupService Backups { get; }

	/// <summary>Donde se guardan las copias locales de los archivos abiertos.</summary>
	public string OpenedFilesFolder
	{
		get
		{
			// The folder is created on each read, so callers can write to it straight away.
			var folder = Path.Combine(ClientSettings.Folder, "Abiertos", Server.ServerId.ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
	}

	public event Action? UserChanged;

	/// <summary>Vuelve a leer la sesión del servidor (permisos, cuota), sin rehacer el login.</summary>
	public async Task RefreshUserAsync()
	{
		Me = await Api.GetMeAsync();
		UserChanged?.Invoke();
	}

	/// <summary>
	/// The subfolder is the first 8 hex digits of the share id, if any, followed by 12 hex digits
	/// of a SHA-256 of the path; the file keeps its own name inside it, and the same path reached
	/// through different shares gets separate copies.
	/// </summary>
	public string LocalCopyPath(FileItem item, Guid? shareId = null) =>
		Path.Combine(OpenedFilesFolder, (shareId?.ToString("N")[..8] ?? "") +
			Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(item.Path)))[..12], item.Name);

	/// <summary>
	/// A copy is fresh when its size matches and its local write time is no older than the server's
	/// modification time.
	/// </summary>
	private static bool IsFresh(string path, FileItem item) =>
		File.Exists(path) && new FileInfo(path).Length == item.Size
			&& File.GetLastWriteTimeUtc(path) >= item.ModifiedAt.ToUniversalTime();

	public async Task<string> LocalCopyAsync(FileItem item, Guid? shareId = null)
	{
		var target = LocalCopyPath(item, shareId);
		if (!IsFresh(target, item))
		{
			var transfer = Transfers.Download(item.Path, target, item.Size, shareId);
			// Any end state other than Done becomes an IOException carrying the transfer's error.
			if (await transfer.Finished != TransferState.Done)
				throw new IOException(transfer.Error ?? "No se pudo bajar el archivo.");
		}
		return target;
	}

	/// <summary>Como <see cref="LocalCopyAsync"/>, pero baja directamente, informando del progreso.</summary>
	public async Task<string> FetchLocalCopyAsync(FileItem item, Guid? shareId, IProgress<long>? progress, CancellationToken ct)
	{
		var target = LocalCopyPath(item, shareId);
		if (!IsFresh(target, item))
			await IrisEndpoints.DownloadAsync(Api, item.Path, target, progress, ct, shareId);
		return target;
	}

	public async Task OpenAsync(FileItem item, Guid? shareId = null) => Ui.OpenWithShell(await LocalCopyAsync(item, shareId));

	public void Dispose()
	{
		// Backups stop, transfers stop and the player is stopped before the connection they use is disposed.
		Backups.Dispose();
		Transfers.Dispose();
		Player.Stop();
		Api.Dispose();
	}
}
