/*
 * Exposes the assistant and its imported chat stories as JSON endpoints under /api/v1/valneno, one
 * private handler per route registered in Map. Every handler first calls
 * ApiV1Auth.RequireFilesAsync and scopes its work to the returned user. Story handlers confirm
 * ownership through OwnedStory before acting, and ReadChatAsync turns the caller's storage paths
 * into parsed chat entries for both preview and import. Failures leave as ApiV1Exception values
 * carrying an HTTP status, an error code and a user-facing message. Whether a story is running is
 * read from the static ValnenoStoryService.RunningStoryId rather than from per-request state.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SyneVia.Core.Services.Valneno;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// Holds no per-request state: the four services are injected once, and every handler works only
/// from its HttpContext.
/// </summary>
internal sealed class ApiV1ValnenoEndpoints
{
    private readonly ValnenoService _valneno;
    private readonly ValnenoStoryService _stories;
    private readonly FileService _files;
    private readonly SessionService _sessions;

    /// <summary>Máximo de archivos de chat que una historia puede importar (anti-abuso del /preview).</summary>
    private const int MaxStoryFiles = 10;

    public ApiV1ValnenoEndpoints(ValnenoService valneno, ValnenoStoryService stories, FileService files, SessionService sessions)
    {
        _valneno = valneno;
        _stories = stories;
        _files = files;
        _sessions = sessions;
    }

    /// <summary>
    /// Each handler takes the raw HttpContext, reads its own body, query or route values, and
    /// writes its own response.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/valneno/messages", HistoryAsync);
        app.MapPost("/api/v1/valneno/chat", ChatAsync);
        app.MapPost("/api/v1/valneno/greet", GreetAsync);
        app.MapGet("/api/v1/valneno/memories", MemoriesAsync);
        app.MapPost("/api/v1/valneno/memories", AddMemoryAsync);
        app.MapDelete("/api/v1/valneno/memories/{id}", DeleteMemoryAsync);
        app.MapGet("/api/v1/valneno/state", StateAsync);
        app.MapPost("/api/v1/valneno/wake", WakeAsync);
        app.MapPost("/api/v1/valneno/sleep", SleepAsync);
        app.MapGet("/api/v1/valneno/stories", StoriesAsync);
        app.MapPost("/api/v1/valneno/stories/preview", PreviewStoryAsync);
        app.MapPost("/api/v1/valneno/stories", CreateStoryAsync);
        app.MapPut("/api/v1/valneno/stories/{id}", UpdateStoryAsync);
        app.MapDelete("/api/v1/valneno/stories/{id}", DeleteStoryAsync);
        app.MapPost("/api/v1/valneno/stories/{id}/start", StartStoryAsync);
        app.MapPost("/api/v1/valneno/stories/{id}/pause", PauseStoryAsync);
    }

    /// <summary>
    /// Only returns status after the caller passes the RequireFilesAsync check.
    /// </summary>
    private async Task StateAsync(HttpContext context)
    {
        await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, State()).ConfigureAwait(false);
    }

    /// <summary>
    /// A cancelled request rethrows OperationCanceledException unchanged. Any other failure while
    /// waking becomes a 503 carrying the exception's message, and in that case no state body is
    /// written.
    /// </summary>
    private async Task WakeAsync(HttpContext context)
    {
        await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        try
        {
            await _valneno.WakeAsync(context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new ApiV1Exception(StatusCodes.Status503ServiceUnavailable, "valneno_unavailable", "Valneno no pudo despertar: " + ex.Message);
        }
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, State()).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike WakeAsync, exceptions from SleepAsync are not wrapped and propagate as thrown.
    /// </summary>
    private async Task SleepAsync(HttpContext context)
    {
        await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        await _valneno.SleepAsync().ConfigureAwait(false);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, State()).ConfigureAwait(false);
    }

    /// <summary>Estado de Valneno para los remotos:
    /// Valneno vive en el escritorio y el atajo lo cede por dentro, así que el menú del móvil
    /// puede mostrar "Abrir Valneno" en vez de una opción inútil.</summary>
    private ApiV1ValnenoStateDto State()
    {
        // Awake is read from ValnenoPower here. ReadingStoryId is the global running id, and unlike
        // StoriesAsync it is not filtered to the caller's stories.
        return new ApiV1ValnenoStateDto(
            Awake: ValnenoPower.Awake,
            IdleMinutes: _valneno.GetIdleMinutes(),
            Brain: _valneno.CreateBrain().Label,
            ReadingStoryId: ValnenoStoryService.RunningStoryId);
    }

    private async Task StoriesAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var stories = _stories.GetStories(principal.User.Id)
            .Select(MapStory)
            .ToList();
        // Reports the running story only if it belongs to the caller. For example, with running id
        // 7, a user owning stories 3 and 7 gets 7, while a user owning only 3 gets null.
        var readingStoryId = ValnenoStoryService.RunningStoryId is { } id && stories.Any(s => s.Id == id)
            ? (long?)id
            : null;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1ValnenoStoriesResponse(stories, readingStoryId)).ConfigureAwait(false);
    }

    /// <summary>Lee el chat para enseñar de quién es, sin crear nada: el diálogo cambia
    /// de postura ("¿cuál eres tú?") y el móvil sabe cuántos nombres mostrar, sin inventar
    /// que todos los chats tienen dos personas.</summary>
    private async Task PreviewStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1ValnenoStoryPreviewRequest>(context);
        var entries = await ReadChatAsync(principal.User.Id, request.Paths).ConfigureAwait(false);
        // Lists at most the first 12 senders the parser yields, as name and count pairs.
        var senders = WhatsAppChatParser.Senders(entries)
            .Take(12)
            .Select(s => new ApiV1ValnenoSenderDto(s.Sender, s.Count))
            .ToList();
        // FirstAt and LastAt come from the first and last entries in the concatenated file order,
        // so they are the chronological bounds only if the files were sent in order.
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1ValnenoStoryPreviewDto(
            Messages: entries.Count,
            FirstAt: entries.Count > 0 ? entries[0].At : null,
            LastAt: entries.Count > 0 ? entries[^1].At : null,
            Senders: senders)).ConfigureAwait(false);
    }

    private async Task CreateStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1ValnenoStoryCreateRequest>(context);
        // Title and person are trimmed before the length checks, but me and other are not, so they
        // are compared to each other exactly as sent. For example, a title of only spaces trims to
        // length 0 and is rejected.
        var title = request.Title?.Trim() ?? string.Empty;
        var person = request.Person?.Trim() ?? string.Empty;
        var me = request.Me ?? string.Empty;
        var other = request.Other ?? string.Empty;
        if (title.Length is 0 or > 200 || person.Length is 0 or > 100)
        {
            throw Validation("Escribe el título (hasta 200 letras) y el nombre de la otra persona (hasta 100).");
        }
        if (me.Length == 0 || other.Length == 0 || me == other)
        {
            throw Validation("Elige a dos personas distintas del chat: tú y la otra persona.");
        }
        // A null narrative passes this check and is stored as an empty string at import.
        if (request.Narrative is { Length: > 20000 })
        {
            throw Validation("Lo que le cuentas a Valneno no puede superar 20.000 caracteres.");
        }

        var user = principal.User;
        // The chat is read and parsed only after every field check has passed, so an invalid
        // request never touches storage.
        var entries = await ReadChatAsync(user.Id, request.Paths).ConfigureAwait(false);

        // El encuadre usa tu nombre de pila: Valneno te dirige, no te describe.
        // Cae al nombre visible y luego al nombre de usuario si no tienes perfil.
        var alias = !string.IsNullOrWhiteSpace(user.FirstName) ? user.FirstName.Split(' ')[0]
            : !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName.Split(' ')[0] : user.Username;

        long id;
        try
        {
            // Import runs on the thread pool. An InvalidOperationException it throws becomes a 400
            // carrying its message, while other exceptions propagate unchanged.
            id = await Task.Run(() => _stories.Import(
                user.Id, title, person, me, alias, other, request.Narrative ?? string.Empty, entries)).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            throw Validation(ex.Message);
        }
        // The boolean returned by Start is ignored. If another story is already running, the new
        // story is still created and returned with 201, just not started.
        if (request.Start == true)
        {
            _stories.Start(id);
        }

        // Re-reads the story after import and any start, so the response reflects the stored
        // status instead of local values.
        var story = OwnedStory(user.Id, id);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status201Created, MapStory(story)).ConfigureAwait(false);
    }

    /// <summary>Única edición posible de una historia: lo que le cuentas a Valneno.
    /// El nombre y el chat son la identidad de lo leído: cambiarlos invalidaría todos
    /// los traspasos y los perfiles ya aprendidos (cambiar uno cambia cómo lee el otro),
    /// así que hay que borrar y volver a importar.</summary>
    private async Task UpdateStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = StoryId(context);
        // Ownership is checked before the body is read, so an unknown or foreign id yields 404
        // even when the body is malformed.
        OwnedStory(principal.User.Id, id);

        var request = ApiV1Json.ReadJson<ApiV1ValnenoStoryUpdateRequest>(context);
        if (request.Narrative is { Length: > 20000 })
        {
            throw Validation("Lo que le cuentas a Valneno no puede superar 20.000 caracteres.");
        }
        // A null narrative leaves the story unchanged but still returns it with 200. An empty
        // string is saved and clears the narrative.
        if (request.Narrative is not null)
        {
            _stories.SaveNarrative(principal.User.Id, id, request.Narrative);
        }
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, MapStory(OwnedStory(principal.User.Id, id))).ConfigureAwait(false);
    }

    private async Task DeleteStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = StoryId(context);
        // Deleting a story that does not exist or belongs to someone else yields 404 rather than a
        // silent 204.
        OwnedStory(principal.User.Id, id);
        _stories.Delete(principal.User.Id, id);
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    private async Task StartStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = StoryId(context);
        var story = OwnedStory(principal.User.Id, id);
        // Una historia que ya está en proceso no se vuelve a arrancar; si Valneno
        // ya está en otra, no se corre en paralelo.
        if (story.Status != "processing" && !_stories.Start(id))
        {
            throw new ApiV1Exception(StatusCodes.Status409Conflict, "valneno_busy",
                "Valneno ya está leyendo otra historia. Espera a que termine o páusala.");
        }
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, MapStory(OwnedStory(principal.User.Id, id))).ConfigureAwait(false);
    }

    private async Task PauseStoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = StoryId(context);
        OwnedStory(principal.User.Id, id);
        // Pausing a story that is not the running one is a no-op, and the handler still answers
        // 202.
        if (ValnenoStoryService.RunningStoryId == id)
        {
            _stories.Pause();
        }
        // La pausa es asíncrona: 202 = aceptada, todavía puede estar corriendo.
        context.Response.StatusCode = StatusCodes.Status202Accepted;
    }

    /// <summary>Lee los archivos de chat en el mismo orden en que se mandaron y los junta.</summary>
    private async Task<List<ChatEntry>> ReadChatAsync(Guid userId, IReadOnlyList<string>? paths)
    {
        // Accepts 1 to MaxStoryFiles paths. For example, 0 or 11 paths are rejected before any
        // file is resolved.
        if (paths is null || paths.Count == 0 || paths.Count > MaxStoryFiles)
        {
            throw Validation($"Elige entre 1 y {MaxStoryFiles} archivos del chat exportado (.txt o .zip).");
        }
        List<string> physical;
        try
        {
            // ToList forces the lambda to run inside the try. The ArgumentExceptions thrown here
            // and any failure from ResolveReadPath therefore both go through
            // ApiV1Errors.MapStorage.
            physical = paths.Select(path =>
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ArgumentException("Hay una ruta vacía.");
                }
                // The extension check ignores case, so "Chat.TXT" passes while "chat.rar" or a
                // path with no extension is rejected.
                var ext = Path.GetExtension(path);
                if (!ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("El chat debe ser un archivo .txt o .zip exportado de WhatsApp.");
                }
                return _files.ResolveReadPath(userId, path);
            }).ToList();
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }

        List<ChatEntry> entries;
        try
        {
            // Parsing runs on the thread pool. Any parser exception becomes a 400 with the
            // exception's message appended.
            entries = await Task.Run(() => WhatsAppChatParser.ParseFiles(physical)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw Validation("No se pudo leer el chat: " + ex.Message);
        }
        // Callers can rely on a non-empty list: an empty parse is rejected here.
        if (entries.Count == 0)
        {
            throw Validation("No se encontraron mensajes. ¿Es un chat exportado de WhatsApp?");
        }
        return entries;
    }

    private ValnenoStory OwnedStory(Guid userId, long id)
    {
        // Loads all of the user's stories and scans them for the id. A missing story and another
        // user's story both give the same 404, so the response does not reveal whether the id
        // exists.
        var story = _stories.GetStories(userId).FirstOrDefault(s => s.Id == id);
        return story is null
            ? throw new ApiV1Exception(StatusCodes.Status404NotFound, "not_found", "Esa historia no existe.")
            : story;
    }

    private static long StoryId(HttpContext context)
    {
        // A missing or non-numeric route id yields 404, not 400, matching the not-found result of
        // OwnedStory.
        return !long.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)
            ? throw new ApiV1Exception(StatusCodes.Status404NotFound, "not_found", "Esa historia no existe.")
            : id;
    }

    private static ApiV1Exception Validation(string message)
    {
        return new ApiV1Exception(StatusCodes.Status400BadRequest, "validation_error", message);
    }

    /// <summary>
    /// Copies the stored story field by field; adding a field to the DTO requires extending this
    /// mapping.
    /// </summary>
    private static ApiV1ValnenoStoryDto MapStory(ValnenoStory story)
    {
        return new ApiV1ValnenoStoryDto(
            story.Id,
            story.Title,
            story.Person,
            story.OwnerAlias,
            story.Narrative,
            story.Summary,
            story.Status,
            story.Error,
            story.FirstAt,
            story.LastAt,
            story.MessageCount,
            story.TotalSteps,
            story.DoneSteps);
    }

    private async Task HistoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // A missing or unparseable limit falls back to 60. A parsed value is passed to GetMessages
        // unchanged, including zero or negative numbers.
        var limit = int.TryParse(context.Request.Query["limit"], out var l) ? l : 60;
        // When before is absent or not a number it is null, and GetMessages receives no cursor.
        long? before = long.TryParse(context.Request.Query["before"], out var b) ? b : null;

        var messages = _valneno.GetMessages(principal.User.Id, limit, before)
            .Select(m => new ApiV1ValnenoMessageDto(m.Id, m.FromUser, m.Text, m.Source, m.Mood, m.CreatedAt.UtcDateTime))
            .ToList();

        // Sondeo sin gastar tokens de rotación.
        var brainProblem = await _valneno.CheckBrainAsync(false, context.RequestAborted).ConfigureAwait(false);

        // brainProblem comes from the probe above (null when the brain answers) and is returned so
        // the client can tell the user what is wrong with the brain.
        var response = new ApiV1ValnenoHistoryResponse(
            messages, _valneno.CreateBrain().Label, brainProblem, ValnenoPower.Awake);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, response).ConfigureAwait(false);
    }

    private async Task ChatAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1ValnenoChatRequest>(context);
        try
        {
            // A null message is passed as an empty string, and the source defaults to "android"
            // when the client omits it.
            var reply = await _valneno.ChatAsync(
                principal.User, request.Message ?? string.Empty, request.Source ?? "android", context.RequestAborted).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, Map(reply)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task GreetAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // The source is always "android" here. No exceptions are caught, so failures from
        // GreetAsync propagate as thrown.
        var reply = await _valneno.GreetAsync(principal.User, "android", context.RequestAborted).ConfigureAwait(false);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, Map(reply)).ConfigureAwait(false);
    }

    private async Task MemoriesAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var memories = _valneno.GetMemories(principal.User.Id).Select(MapMemory).ToList();
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1ValnenoMemoriesResponse(memories)).ConfigureAwait(false);
    }

    private async Task AddMemoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1ValnenoMemoryRequest>(context);
        try
        {
            // Memories added through this endpoint always get the kind "fact". A null content is
            // passed as an empty string, and any rejection is mapped by MapStorage.
            var memory = _valneno.AddMemory(principal.User.Id, "fact", request.Content ?? string.Empty);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status201Created, MapMemory(memory)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task DeleteMemoryAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // The || short-circuits: an unparseable id never reaches DeleteMemory. Both that case and
        // a false result, meaning not found for this user, give the same 404.
        if (!long.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)
            || !_valneno.DeleteMemory(principal.User.Id, id))
        {
            throw new ApiV1Exception(StatusCodes.Status404NotFound, "not_found", "Ese recuerdo no existe.");
        }
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    /// <summary>
    /// Asleep is passed through from the reply, so the client learns from the chat response itself
    /// whether the assistant went to sleep.
    /// </summary>
    private static ApiV1ValnenoReplyDto Map(ValnenoReply reply) =>
        new(reply.Text, reply.Mood, reply.Actions, reply.Asleep);

    /// <summary>
    /// CreatedAt is sent in UTC, as with history messages.
    /// </summary>
    private static ApiV1ValnenoMemoryDto MapMemory(ValnenoMemory memory) =>
        new(memory.Id, memory.Kind, memory.Content, memory.CreatedAt.UtcDateTime);
}
