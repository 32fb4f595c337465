/*
 * One method per call of the core's LAN API v1 that the pages use, on top of IrisApi: the route,
 * its query or JSON body, and the response record. Paths in queries are escaped with IrisApi.Escape.
 */
using System.IO;
using System.Net.Http;

namespace SyneVia.Client.Api;

public static class IrisEndpoints
{
    // Archivos

    public static Task<FileListResponse> ListAsync(IrisApi api, string path, string? category = null, string? search = null,
        string sort = "name", bool desc = false, int offset = 0, int limit = 100, CancellationToken ct = default)
        => api.GetAsync<FileListResponse>($"/api/v1/files?path={IrisApi.Escape(path)}&category={IrisApi.Escape(category)}&search={IrisApi.Escape(search)}" +
            $"&sort={IrisApi.Escape(sort)}&direction={(desc ? "desc" : "asc")}&offset={offset}&limit={limit}", ct);

    public static Task<SummaryResponse> SummaryAsync(IrisApi api) => api.GetAsync<SummaryResponse>("/api/v1/summary");

    public static Task<FileDetails> DetailsAsync(IrisApi api, string path) => api.GetAsync<FileDetails>("/api/v1/files/details?path=" + IrisApi.Escape(path));

    public static Task CreateFolderAsync(IrisApi api, string parent, string name, CancellationToken ct = default)
        => api.SendAsync(HttpMethod.Post, "/api/v1/folders", new { path = parent, name }, ct);

    public static Task RenameAsync(IrisApi api, string path, string newName)
        => api.SendAsync(HttpMethod.Patch, "/api/v1/files", new { path, newName }, default);

    public static Task MoveAsync(IrisApi api, string path, string destination)
        => api.SendAsync(HttpMethod.Post, "/api/v1/files/move", new { path, destination }, default);

    /// <summary>Mueve a la papelera.</summary>
    public static Task TrashFileAsync(IrisApi api, string path)
        => api.SendAsync(HttpMethod.Delete, "/api/v1/files?path=" + IrisApi.Escape(path), null, default);

    /// <summary>
    /// Streams the file (or a shared file) to a side file and renames it when complete, reporting
    /// the bytes written so far.
    /// </summary>
    public static async Task DownloadAsync(IrisApi api, string path, string target, IProgress<long>? progress, CancellationToken ct, Guid? shareId = null)
    {
        var route = shareId is { } id
            ? $"/api/v1/shares/{id}/content?path={IrisApi.Escape(path)}"
            : "/api/v1/files/content?path=" + IrisApi.Escape(path);
        using var response = await api.SendRawAsync(() => new HttpRequestMessage(HttpMethod.Get, route), ct,
            completion: HttpCompletionOption.ResponseHeadersRead);
        var folder = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var part = target + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var destination = File.Create(part))
        {
            var buffer = new byte[1024 * 1024];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress?.Report(done);
            }
        }
        File.Move(part, target, true);
    }

    public static async Task<byte[]> AvatarAsync(IrisApi api)
    {
        using var response = await api.SendRawAsync(() => new HttpRequestMessage(HttpMethod.Get, "/api/v1/avatar"), default);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public static Task UpdateProfileAsync(IrisApi api, string username, string firstName, string lastName, string bio, string profileColor)
        => api.SendAsync(HttpMethod.Put, "/api/v1/auth/profile", new { username, firstName, lastName, bio, profileColor }, default);

    public static Task ChangePasswordAsync(IrisApi api, string currentPassword, string newPassword)
        => api.SendAsync(HttpMethod.Post, "/api/v1/auth/password", new { currentPassword, newPassword }, default);

    // Biblioteca

    public static Task<ItemsResponse> FavoritesAsync(IrisApi api) => api.GetAsync<ItemsResponse>("/api/v1/favorites");

    public static Task SetFavoriteAsync(IrisApi api, string path, bool favorite)
        => api.SendAsync(HttpMethod.Post, "/api/v1/favorites", new { path, favorite }, default);

    public static Task<FileListResponse> GalleryAsync(IrisApi api, string kind, int offset, int limit)
        => api.GetAsync<FileListResponse>($"/api/v1/gallery?kind={IrisApi.Escape(kind)}&offset={offset}&limit={limit}");

    public static Task<CleanupResponse> CleanupAsync(IrisApi api) => api.GetAsync<CleanupResponse>("/api/v1/cleanup");

    public static Task<GuestLinksResponse> LinksAsync(IrisApi api) => api.GetAsync<GuestLinksResponse>("/api/v1/links");

    public static Task<GuestLink> CreateGuestLinkAsync(this IrisApi api, string path, int hours, string? password)
        => api.SendAsync<GuestLink>(HttpMethod.Post, "/api/v1/links", new { path, hours, password = string.IsNullOrEmpty(password) ? null : password }, default);

    public static Task RevokeLinkAsync(IrisApi api, Guid id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/links/{id}", null, default);

    // Papelera

    public static Task<TrashResponse> TrashAsync(IrisApi api) => api.GetAsync<TrashResponse>("/api/v1/trash");

    public static Task RestoreAsync(IrisApi api, Guid id) => api.SendAsync(HttpMethod.Post, $"/api/v1/trash/{id}/restore", null, default);

    public static Task PurgeAsync(IrisApi api, Guid id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/trash/{id}", null, default);

    public static Task EmptyTrashAsync(IrisApi api) => api.SendAsync(HttpMethod.Delete, "/api/v1/trash", null, default);

    // Compartir

    public static Task<SharesResponse> SharesAsync(IrisApi api) => api.GetAsync<SharesResponse>("/api/v1/shares");

    public static Task<ShareUsersResponse> ShareUsersAsync(IrisApi api) => api.GetAsync<ShareUsersResponse>("/api/v1/shares/users");

    public static Task ShareAsync(IrisApi api, string path, string username)
        => api.SendAsync(HttpMethod.Post, "/api/v1/shares", new { path, username }, default);

    public static Task RemoveShareAsync(IrisApi api, Guid id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/shares/{id}", null, default);

    public static Task<FileListResponse> ShareFilesAsync(IrisApi api, Guid id, string path)
        => api.GetAsync<FileListResponse>($"/api/v1/shares/{id}/files?path={IrisApi.Escape(path)}");

    // Música

    public static Task<MusicResponse> MusicAsync(IrisApi api) => api.GetAsync<MusicResponse>("/api/v1/music");

    public static Task LikeAsync(IrisApi api, string path, bool liked)
        => api.SendAsync(HttpMethod.Post, "/api/v1/music/likes", new { path, liked }, default);

    public static Task RecordPlayAsync(IrisApi api, string path)
        => api.SendAsync(HttpMethod.Post, "/api/v1/music/plays", new { path }, default);

    public static Task<Playlist> CreatePlaylistAsync(IrisApi api, string name, IReadOnlyList<string> paths)
        => api.SendAsync<Playlist>(HttpMethod.Post, "/api/v1/music/playlists", new { name, paths }, default);

    /// <summary>Lo que no se pasa (null) no cambia.</summary>
    public static Task UpdatePlaylistAsync(IrisApi api, Guid id, string? name = null, IReadOnlyList<string>? paths = null)
        => api.SendAsync(HttpMethod.Put, $"/api/v1/music/playlists/{id}", new { name, paths }, default);

    public static Task DeletePlaylistAsync(IrisApi api, Guid id)
        => api.SendAsync(HttpMethod.Delete, $"/api/v1/music/playlists/{id}", null, default);

    // Preferencias

    public static Task<Preferences> PreferencesAsync(IrisApi api) => api.GetAsync<Preferences>("/api/v1/preferences");

    /// <summary>Solo se envía lo que se pasa; lo demás queda como estaba.</summary>
    public static Task SavePreferencesAsync(IrisApi api, int? playerVolume = null, bool? playerMuted = null,
        string? uploadFileTypes = null, bool? valnenoVoice = null)
        => api.SendAsync(HttpMethod.Put, "/api/v1/preferences", new { playerVolume, playerMuted, uploadFileTypes, valnenoVoice }, default);

    // Valneno

    public static Task<ValnenoHistory> ValnenoHistoryAsync(IrisApi api) => api.GetAsync<ValnenoHistory>("/api/v1/valneno/messages");

    public static Task<ValnenoReply> ValnenoChatAsync(IrisApi api, string message)
        => api.SendAsync<ValnenoReply>(HttpMethod.Post, "/api/v1/valneno/chat", new { message, source = "pc" }, default);

    public static Task<ValnenoReply> ValnenoGreetAsync(IrisApi api)
        => api.SendAsync<ValnenoReply>(HttpMethod.Post, "/api/v1/valneno/greet", null, default);

    public static Task<ValnenoMemories> ValnenoMemoriesAsync(IrisApi api) => api.GetAsync<ValnenoMemories>("/api/v1/valneno/memories");

    public static Task AddValnenoMemoryAsync(IrisApi api, string content)
        => api.SendAsync(HttpMethod.Post, "/api/v1/valneno/memories", new { content }, default);

    public static Task DeleteValnenoMemoryAsync(IrisApi api, long id)
        => api.SendAsync(HttpMethod.Delete, $"/api/v1/valneno/memories/{id}", null, default);

    public static Task<ValnenoState> ValnenoStateAsync(IrisApi api) => api.GetAsync<ValnenoState>("/api/v1/valneno/state");

    /// <summary>Despierta (true) o duerme (false) a Valneno y devuelve su estado.</summary>
    public static Task<ValnenoState> ValnenoPowerAsync(IrisApi api, bool wake)
        => api.SendAsync<ValnenoState>(HttpMethod.Post, wake ? "/api/v1/valneno/wake" : "/api/v1/valneno/sleep", null, default);

    public static Task<ValnenoStories> ValnenoStoriesAsync(IrisApi api) => api.GetAsync<ValnenoStories>("/api/v1/valneno/stories");

    /// <summary>action is "start" or "pause".</summary>
    public static Task StoryActionAsync(IrisApi api, long id, string action)
        => api.SendAsync(HttpMethod.Post, $"/api/v1/valneno/stories/{id}/{action}", null, default);

    public static Task SaveStoryNarrativeAsync(IrisApi api, long id, string narrative)
        => api.SendAsync(HttpMethod.Put, $"/api/v1/valneno/stories/{id}", new { narrative }, default);

    public static Task<ValnenoStoryPreview> PreviewStoryAsync(IrisApi api, IReadOnlyList<string> paths)
        => api.SendAsync<ValnenoStoryPreview>(HttpMethod.Post, "/api/v1/valneno/stories/preview", new { paths }, default);

    public static Task<ValnenoStory> CreateStoryAsync(IrisApi api, IReadOnlyList<string> paths, string title, string person,
        string me, string other, string narrative, bool start)
        => api.SendAsync<ValnenoStory>(HttpMethod.Post, "/api/v1/valneno/stories", new { paths, title, person, me, other, narrative, start }, default);

    public static Task DeleteStoryAsync(IrisApi api, long id)
        => api.SendAsync(HttpMethod.Delete, $"/api/v1/valneno/stories/{id}", null, default);
}
