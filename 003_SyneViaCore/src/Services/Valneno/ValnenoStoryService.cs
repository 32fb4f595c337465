/*
 * Turns an imported chat into a resumable summarisation job stored in SQLite and drives a local
 * model through it. Import keeps the two people's messages, splits each month into text chunks and
 * saves them under a new paused story. Start runs RunAsync on a background task, which summarises
 * pending chunks one at a time, merges them into one month row per period, then writes the whole
 * story into the story row. Chunk and month summaries are saved as soon as they are made, so a
 * paused job resumes where it stopped. Static fields allow one running job per process, and
 * Changed reports progress.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services.Valneno;

/// <summary>Historias de chat que Valneno lee con tiempo: tramos, meses y la historia entera.</summary>
public sealed class ValnenoStoryService(Data.Database database, ValnenoService valneno) {
    /// <summary>
    /// Spanish culture, used for the day headers written into chunks and for the month names in
    /// prompts.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Lo que Valneno lee de cada tramo en los meses viejos y en los recientes.</summary>
    private const int ChunkChars = 20_000, DetailedChunkChars = 10_000;
    /// <summary>Tokens de contexto cuando se lee.</summary>
    private const int ContextTokens = 16_384;

    // Una sola historia a la vez en toda la máquina.
    private static CancellationTokenSource? _runningCancellation;
    /// <summary>
    /// Read through RunningStoryId; it is set and cleared together with _runningCancellation under Sync.
    /// </summary>
    private static long? _runningStoryId;
    /// <summary>
    /// Guards the check-and-claim in Start, the clearing at the end of a job and the cancel in
    /// Pause, so two callers can't both start a job.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>Historia en curso, o null si no hay nada corriendo.</summary>
    public static long? RunningStoryId => _runningStoryId;

    /// <summary>Cambió el estado o el avance de una historia.</summary>
    public static event Action<long>? Changed;

    /// <summary>Al arrancar: no puede haber nada procesando sin un proceso que lo atienda.</summary>
    public void ResetInterrupted() {
        // Static state lives only as long as the process, so after a restart no job is running and
        // any row still marked processing was cut off. Marking it paused lets it be started again.
        // While a job is running in this process, its row is left alone.
        if (_runningStoryId is null) {
            Execute("UPDATE valneno_stories SET status = 'paused' WHERE status = 'processing'");
        }
    }

    /// <summary>
    /// Saves a new story with all its chunks in one transaction and returns its id. Nothing is
    /// summarised until Start is called, because the row begins as paused.
    /// </summary>
    public long Import(
        Guid userId,
        string title,
        string person,
        string ownerSender,
        string ownerAlias,
        string otherSender,
        string narrative,
        IReadOnlyList<ChatEntry> entries
    ) {
        // Solo los mensajes de esas dos personas, en orden.
        List<ChatEntry> messages = entries
            .Where(e => e.Sender == ownerSender || e.Sender == otherSender)
            .OrderBy(e => e.At)
            .ToList();
        // Throws before the database is opened, so a chat with no messages from these two senders
        // leaves no rows behind.
        if (messages.Count == 0) {
            throw new InvalidOperationException("El chat no tiene mensajes de esas dos personas.");
        }

        // The messages are sorted, so the last element is the newest.
        DateTime last = messages[^1].At;
        // Start of the detailed window, which covers the newest message's month and the two before
        // it. For example, a newest message in March gives the first of January, so January,
        // February and March get smaller, more detailed chunks.
        DateTime recentFrom = new DateTime(last.Year, last.Month, 1).AddMonths(-2);
        // Round-trip format, used for both created_at and updated_at.
        string now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        using SqliteConnection connection = database.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using SqliteCommand story = connection.CreateCommand();
        story.Transaction = transaction;
        // last_insert_rowid runs in the same command on the same connection, so ExecuteScalar
        // returns the new story's id.
        story.CommandText = """
            INSERT INTO valneno_stories (user_id, title, person, owner_alias, narrative, status, first_at, last_at,
                message_count, created_at, updated_at)
            VALUES ($user, $title, $person, $owner, $narrative, 'paused', $first, $last, $count, $now, $now);
            SELECT last_insert_rowid();
            """;
        // The Guid is stored as text, and every user filter in this class compares against the
        // same ToString form.
        story.Parameters.AddWithValue("$user", userId.ToString());
        story.Parameters.AddWithValue("$title", title.Trim());
        story.Parameters.AddWithValue("$person", person.Trim());
        story.Parameters.AddWithValue("$owner", ownerAlias.Trim());
        story.Parameters.AddWithValue("$narrative", narrative.Trim());
        // The sortable "s" format has no time zone; GetStories parses it back into a DateTime.
        story.Parameters.AddWithValue("$first", messages[0].At.ToString("s", CultureInfo.InvariantCulture));
        story.Parameters.AddWithValue("$last", last.ToString("s", CultureInfo.InvariantCulture));
        story.Parameters.AddWithValue("$count", messages.Count);
        story.Parameters.AddWithValue("$now", now);
        long id = Convert.ToInt64(story.ExecuteScalar(), CultureInfo.InvariantCulture);

        using SqliteCommand part = connection.CreateCommand();
        part.Transaction = transaction;
        // One command is prepared, and its parameters are reassigned for each chunk instead of
        // building a command per row.
        part.CommandText = """
            INSERT INTO valneno_story_parts (story_id, kind, period, seq, detailed, content)
            VALUES ($story, 'chunk', $period, $seq, $detailed, $content)
            """;
        var pStory = part.Parameters.Add("$story", SqliteType.Integer);
        var pPeriod = part.Parameters.Add("$period", SqliteType.Text);
        var pSeq = part.Parameters.Add("$seq", SqliteType.Integer);
        var pDetailed = part.Parameters.Add("$detailed", SqliteType.Integer);
        var pContent = part.Parameters.Add("$content", SqliteType.Text);
        pStory.Value = id;

        // Numbered across the whole story, not per month, so ordering by seq gives the chunks in
        // chronological order. PendingChunks and ChunkSummaries rely on this.
        int seq = 0;
        // GroupBy keeps first-seen order and the messages are sorted, so months come oldest first.
        foreach (var month in messages.GroupBy(e => new DateTime(e.At.Year, e.At.Month, 1))) {
            // Every chunk of one month gets the same detailed flag and the same size limit.
            bool detailed = month.Key >= recentFrom;
            int limit = detailed ? DetailedChunkChars : ChunkChars;
            // The trimmed person is passed, so the names written in chunks match the stored person
            // column.
            foreach (string chunk in Chunk(month.ToList(), ownerSender, ownerAlias, person.Trim(), limit)) {
                pPeriod.Value = month.Key.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                pSeq.Value = seq++;
                pDetailed.Value = detailed ? 1 : 0;
                pContent.Value = chunk;
                part.ExecuteNonQuery();
            }
        }

        // If anything throws before Commit, disposing the transaction rolls it back, so a story
        // never exists with only some of its chunks.
        transaction.Commit();
        // Fired only after the commit, so listeners can already read the new rows.
        Changed?.Invoke(id);
        return id;
    }

    /// <summary>Parte los mensajes de un mes en tramos de unos <paramref name="limit"/> caracteres, con el
    /// nombre de quien manda <em>cada mensaje</em>.</summary>
    private static IEnumerable<string> Chunk(List<ChatEntry> month, string ownerSender, string ownerAlias, string person, int limit) {
        // builder holds the current chunk. day is the date whose header was last written into it.
        // previous is the name|text key of the last media line, and repeat is how many identical
        // media lines in a row that line stands for.
        var builder = new StringBuilder();
        DateTime? day = null;
        string? previous = null;
        int repeat = 0;

        // El mismo sticker o media seguido, del mismo día y de la misma persona, se escribe una vez
        // con cuántas veces se repitió.
        void FlushRepeat() {
            // Appends the count to the end of the line already written. For example, three
            // identical stickers in a row become one line ending in " x3", while a single sticker
            // gets no suffix.
            if (repeat > 1) {
                builder.Append(" x").Append(repeat.ToString(CultureInfo.InvariantCulture));
            }
            repeat = 0;
        }

        foreach (ChatEntry entry in month) {
            string name = entry.Sender == ownerSender ? ownerAlias : person;
            // Line breaks inside a message become spaces, so each message stays on one line of the
            // chunk.
            string text = entry.Text.Replace("\r", string.Empty).Replace('\n', ' ');
            bool media = text is "[sticker]" or "[multimedia]" or "[foto]" or "[nota de voz]" or "[video]";
            string key = name + "|" + text;
            // Only media placeholders collapse, and only when the person, text and day match the
            // previous line. Ordinary text is never merged, because previous is set to null after
            // it.
            if (media && key == previous && day == entry.At.Date) {
                // The first repeat also counts the line already written, hence 2.
                repeat = repeat == 0 ? 2 : repeat + 1;
                continue;
            }
            FlushRepeat();
            // The size is checked before a message is added, so a chunk is cut only between
            // messages and can run over limit by one message plus its header. Pending repeats are
            // flushed first, so the count stays with its own line.
            if (builder.Length >= limit) {
                yield return builder.ToString();
                builder.Clear();
                // Resetting day makes the next chunk open with its own date header.
                day = null;
            }
            if (day != entry.At.Date) {
                day = entry.At.Date;
                // A header at the very start of a chunk gets no leading newline.
                builder.Append(builder.Length == 0 ? string.Empty : "\n")
                    .Append("— ")
                    .Append(entry.At.ToString("dddd d 'de' MMMM 'de' yyyy", Es))
                    .Append(" —");
            }
            builder.Append('\n')
                .Append(entry.At.ToString("HH:mm", CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(name)
                .Append(": ")
                .Append(text);
            previous = media ? key : null;
        }
        // The last line's repeat count is still pending when the loop ends.
        FlushRepeat();
        if (builder.Length > 0) {
            yield return builder.ToString();
        }
    }

    /// <summary>El cerebro local con el que lee, con su contexto y un tope de respuesta según las palabras.</summary>
    private static OllamaBrain Brain(ValnenoBrainSettings settings, int words) => new(
        settings.OllamaUrl, settings.OllamaModel, keepAliveMinutes: 5, contextTokens: ContextTokens, temperature: 0.3,
        maxTokens: (int)(words * 2.6) + 40);

    /// <summary>Quita los espacios sobrantes de la respuesta.</summary>
    private static string Clean(string text) => text.Trim();

    /// <summary>"2019-09" → "Septiembre de 2019".</summary>
    private static string MonthName(string period) {
        // period always has the yyyy-MM form written by Import.
        DateTime date = DateTime.ParseExact(period, "yyyy-MM", CultureInfo.InvariantCulture);
        string name = date.ToString("MMMM 'de' yyyy", Es);
        // Spanish month names come out in lowercase, so only the first letter is raised for
        // display.
        return char.ToUpper(name[0], Es) + name[1..];
    }

    /// <summary>Resúmenes de cada mes (en orden).</summary>
    public List<(string Period, bool Detailed, string Summary)> MonthSummaries(long storyId) {
        var months = new List<(string, bool, string)>();
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Ordering by the yyyy-MM text sorts the months chronologically; rows without a summary
        // are left out.
        command.CommandText = """
            SELECT period, detailed, summary FROM valneno_story_parts
            WHERE story_id = $id AND kind = 'month' AND summary IS NOT NULL ORDER BY period
            """;
        command.Parameters.AddWithValue("$id", storyId);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) {
            months.Add((reader.GetString(0), reader.GetInt32(1) == 1, reader.GetString(2)));
        }
        return months;
    }

    /// <summary>
    /// Reads the two names used in prompts. It throws if the story row is gone, which ends a
    /// running job as an error.
    /// </summary>
    private (string OwnerAlias, string Person) Names(long storyId) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT owner_alias, person FROM valneno_stories WHERE id = $id";
        command.Parameters.AddWithValue("$id", storyId);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read()) {
            throw new InvalidOperationException("La historia ya no existe.");
        }
        return (reader.GetString(0), reader.GetString(1));
    }

    /// <summary>Tramos sin resumir, de uno en uno y en su orden; se vuelve a leer la primera fila que falte.</summary>
    private IEnumerable<(long Id, string Period, bool Detailed, string Content)> PendingChunks(long storyId) {
        // The query runs again for every item and takes the lowest seq still without a summary.
        // The loop relies on the caller saving a summary before asking for the next row; otherwise
        // the same chunk would come back.
        while (true) {
            using SqliteConnection connection = database.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT id, period, detailed, content FROM valneno_story_parts
                WHERE story_id = $id AND kind = 'chunk' AND summary IS NULL ORDER BY seq LIMIT 1
                """;
            command.Parameters.AddWithValue("$id", storyId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read()) {
                yield break;
            }
            var part = (reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2) == 1, reader.GetString(3));
            reader.Close();
            // The reader and connection are closed before yielding, so no connection stays open
            // while the model works on the chunk.
            connection.Close();
            yield return part;
        }
    }

    private List<(string Period, bool Detailed, string Summary)> ChunkSummaries(long storyId) {
        // Summarised chunks in seq order, which means oldest month first with each month's chunks
        // together; RunAsync groups them by period.
        var parts = new List<(string Period, bool Detailed, string Summary)>();
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT period, detailed, summary FROM valneno_story_parts
            WHERE story_id = $id AND kind = 'chunk' AND summary IS NOT NULL ORDER BY seq
            """;
        command.Parameters.AddWithValue("$id", storyId);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) {
            parts.Add((reader.GetString(0), reader.GetInt32(1) == 1, reader.GetString(2)));
        }
        return parts;
    }

    private void SaveSummary(long partId, string summary) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE valneno_story_parts SET summary = $summary WHERE id = $id";
        // An empty reply is stored as a placeholder, so the summary is never NULL. A NULL would
        // make PendingChunks return the same chunk again.
        command.Parameters.AddWithValue("$summary", summary.Length == 0 ? "(sin nada relevante)" : summary);
        command.Parameters.AddWithValue("$id", partId);
        command.ExecuteNonQuery();
    }

    private void SaveMonth(long storyId, string period, bool detailed, string summary) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Month rows have no content of their own and seq 0; MonthSummaries and GetStories find
        // them by kind.
        command.CommandText = """
            INSERT INTO valneno_story_parts (story_id, kind, period, seq, detailed, content, summary)
            VALUES ($id, 'month', $period, 0, $detailed, '', $summary)
            """;
        command.Parameters.AddWithValue("$id", storyId);
        command.Parameters.AddWithValue("$period", period);
        command.Parameters.AddWithValue("$detailed", detailed ? 1 : 0);
        command.Parameters.AddWithValue("$summary", summary);
        command.ExecuteNonQuery();
    }

    public void SaveNarrative(Guid userId, long storyId, string narrative) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The user_id filter means a wrong owner changes nothing, and Changed still fires in that
        // case.
        command.CommandText = "UPDATE valneno_stories SET narrative = $text, updated_at = $now WHERE id = $id AND user_id = $user";
        command.Parameters.AddWithValue("$text", narrative.Trim());
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$id", storyId);
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.ExecuteNonQuery();
        Changed?.Invoke(storyId);
    }

    public void Delete(Guid userId, long storyId) {
        // This only asks the running job to stop; the job reacts to the cancellation on its own
        // task.
        if (_runningStoryId == storyId) {
            Pause();
        }
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The subquery yields an id only when the story belongs to the user, so another user's
        // parts are not touched. Chunk and month rows are deleted before the story row.
        command.CommandText = """
            DELETE FROM valneno_story_parts WHERE story_id = (SELECT id FROM valneno_stories WHERE id = $id AND user_id = $user);
            DELETE FROM valneno_stories WHERE id = $id AND user_id = $user;
            """;
        command.Parameters.AddWithValue("$id", storyId);
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.ExecuteNonQuery();
        Changed?.Invoke(storyId);
    }

    public List<ValnenoStory> GetStories(Guid userId) {
        var stories = new List<ValnenoStory>();
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Columns 11 to 14 are progress counts: all chunks, summarised chunks, distinct months,
        // and finished month rows.
        command.CommandText = """
            SELECT s.id, s.title, s.person, s.owner_alias, s.narrative, s.summary, s.status, s.error, s.first_at, s.last_at,
                   s.message_count,
                   (SELECT COUNT(*) FROM valneno_story_parts p WHERE p.story_id = s.id AND p.kind = 'chunk'),
                   (SELECT COUNT(*) FROM valneno_story_parts p WHERE p.story_id = s.id AND p.kind = 'chunk' AND p.summary IS NOT NULL),
                   (SELECT COUNT(DISTINCT period) FROM valneno_story_parts p WHERE p.story_id = s.id AND p.kind = 'chunk'),
                   (SELECT COUNT(*) FROM valneno_story_parts p WHERE p.story_id = s.id AND p.kind = 'month' AND p.summary IS NOT NULL)
            FROM valneno_stories s WHERE s.user_id = $user ORDER BY s.id DESC
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) {
            // There is one step per chunk, one per month and one for the final story. For example,
            // 5 chunks over 3 months give 9 steps; DoneSteps adds summarised chunks, finished
            // months, and 1 once the story summary exists.
            int chunks = reader.GetInt32(11);
            int months = reader.GetInt32(13);
            // The story's summary is written only by the last step of RunAsync.
            bool summarized = !reader.IsDBNull(5);
            stories.Add(new ValnenoStory {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                Person = reader.GetString(2),
                OwnerAlias = reader.GetString(3),
                Narrative = reader.GetString(4),
                Summary = summarized ? reader.GetString(5) : null,
                Status = reader.GetString(6),
                Error = reader.IsDBNull(7) ? null : reader.GetString(7),
                FirstAt = reader.IsDBNull(8) ? null : DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                LastAt = reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture),
                MessageCount = reader.GetInt32(10),
                TotalSteps = chunks + months + 1,
                DoneSteps = reader.GetInt32(12) + reader.GetInt32(14) + (summarized ? 1 : 0),
            });
        }
        return stories;
    }

    /// <summary>
    /// Starts the background job for a story, or returns false and does nothing if a job is already
    /// running.
    /// </summary>
    public bool Start(long storyId) {
        CancellationTokenSource cts;
        lock (Sync) {
            // The check and the claim happen under one lock, so two concurrent calls can't both
            // start a job.
            if (_runningCancellation is not null) {
                return false; // ya hay una historia en curso
            }
            cts = new CancellationTokenSource();
            _runningCancellation = cts;
            _runningStoryId = storyId;
        }
        // Marked processing before the task starts, so a listener that reads the row right after
        // Start already sees it.
        SetStatus(storyId, "processing", null);
        _ = Task.Run(async () => {
            ValnenoPower.Hold();
            bool held = true;
            try {
                await RunAsync(storyId, cts.Token).ConfigureAwait(false);
                // Reached only after RunAsync has finished every step, including the story
                // summary.
                SetStatus(storyId, "done", null);
            } catch (OperationCanceledException) when (cts.IsCancellationRequested) {
                // Only a cancellation requested through this job's own token counts as a pause;
                // any other cancellation falls to the general handler and marks the story as an
                // error. Release is called here before SleepAsync, and held is cleared so finally
                // does not release a second time.
                SetStatus(storyId, "paused", null);
                ValnenoPower.Release();
                held = false;
                await ValnenoPower.SleepAsync().ConfigureAwait(false);
            } catch (Exception ex) {
                // The exception message is stored in the error column so it can be shown.
                SetStatus(storyId, "error", ex.Message);
            } finally {
                if (held) {
                    ValnenoPower.Release();
                }
                ValnenoPower.Touch();
                // Cleared under the same lock as in Start, so a new job can start once this one's
                // row has its final status.
                lock (Sync) {
                    _runningCancellation = null;
                    _runningStoryId = null;
                }
                // Disposed only after the fields are cleared, so a later Pause no longer reaches
                // this source.
                cts.Dispose();
                // Fired last, when RunningStoryId is already null.
                Changed?.Invoke(storyId);
            }
        });
        return true;
    }

    /// <summary>
    /// Cancels the running job, if any. The job stops at its next check or inside the model call
    /// and is saved as paused, and steps already finished stay saved.
    /// </summary>
    public void Pause() {
        lock (Sync) {
            try {
                _runningCancellation?.Cancel();
            } catch (ObjectDisposedException) {
                // El trabajo terminó justo ahora, pausarlo ya no hace falta.
            }
        }
    }

    private async Task RunAsync(long storyId, CancellationToken cancellationToken) {
        // with makes a copy that forces the local provider; the stored settings are not changed.
        ValnenoBrainSettings settings = valneno.GetBrainSettings() with { Provider = "local" };
        await ValnenoPower.WakeAsync(settings, cancellationToken).ConfigureAwait(false);
        // A separate instance used only for CheckAsync. A non-null result is an error message, and
        // it ends the job as an error before any chunk is read, unless a pause cancelled the check.
        var probe = new OllamaBrain(settings.OllamaUrl, settings.OllamaModel, 10, 8192, 0.8, null);
        string? error = await probe.CheckAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (error is not null) {
            throw new InvalidOperationException(error);
        }

        var (owner, person) = Names(storyId);
        foreach (var (id, period, detailed, content) in PendingChunks(storyId)) {
            // Checked before each chunk, so a pause never leaves a chunk half saved: either its
            // summary is written or the chunk stays pending.
            cancellationToken.ThrowIfCancellationRequested();
            // Detailed chunks ask for more words. With Brain's cap of words × 2.6 + 40 tokens, 200
            // words allow 560 tokens and 110 words allow 326.
            int words = detailed ? 200 : 110;
            var brain = Brain(settings, words);
            string prompt =
                $"Eres el archivista de la memoria de Valneno. Vas a leer un tramo de un chat de WhatsApp entre {owner} y {person}. " +
                $"Escribe en español, en tercera persona, un resumen de como máximo {words} palabras: de qué hablaron, momentos " +
                "importantes, cómo se trataban, bromas o planes, discusiones o tensiones, y cómo parecía sentirse cada uno. " +
                "Sé fiel al texto: no inventes nada ni juzgues a nadie. Solo el resumen, sin títulos ni listas.";
            string summary = await brain.ReplyAsync(prompt, [new ValnenoTurn(FromUser: true, $"Tramo de {MonthName(period)}:\n\n{content}")], cancellationToken)
                .ConfigureAwait(false);
            // Saved right away, so progress survives a pause and PendingChunks moves on to the
            // next chunk.
            SaveSummary(id, Clean(summary));
            ValnenoPower.Touch();
            Changed?.Invoke(storyId);
        }

        // Resumen de cada mes: con un solo tramo, su resumen; con varios, se juntan en uno.
        var monthDone = MonthSummaries(storyId).Select(m => m.Period).ToHashSet();
        // Months already saved in an earlier run are skipped, so resuming does not ask the model
        // again. The chunk summaries come in seq order, so months are processed oldest first.
        foreach (var group in ChunkSummaries(storyId).GroupBy(c => c.Period)) {
            if (monthDone.Contains(group.Key)) {
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            var parts = group.ToList();
            // Every chunk of a month carries the same flag, so this equals that month's flag.
            bool detailed = parts.Any(p => p.Detailed);
            string monthSummary;
            // A single chunk's summary is reused as it is, without a model call.
            if (parts.Count == 1) {
                monthSummary = parts[0].Summary;
            } else {
                // The caps are 260 words for 716 tokens and 150 words for 430.
                int words = detailed ? 260 : 150;
                var brain = Brain(settings, words);
                string prompt =
                    $"Une estos resúmenes de {MonthName(group.Key)} de la amistad entre {owner} y {person} en uno solo de como " +
                    $"máximo {words} palabras, en orden, sin perder los momentos importantes ni los cambios en la relación. " +
                    "No inventes nada. Sin títulos ni listas.";
                // Joined in seq order, so the model reads the month from start to end.
                string text = string.Join("\n\n", parts.Select(p => p.Summary));
                monthSummary = Clean(await brain.ReplyAsync(prompt, [new ValnenoTurn(FromUser: true, text)], cancellationToken).ConfigureAwait(false));
            }
            SaveMonth(storyId, group.Key, detailed, monthSummary);
            ValnenoPower.Touch();
            Changed?.Invoke(storyId);
        }

        // La historia: los resúmenes de cada mes, en orden.
        cancellationToken.ThrowIfCancellationRequested();
        // The story itself is not saved part by part. A pause from here on reruns only this last
        // call, because the chunk and month rows are already stored.
        var months = MonthSummaries(storyId);
        string monthsText = string.Join("\n\n", months.Select(m => $"{MonthName(m.Period)}: {m.Summary}"));
        const int maxChars = 45_000; // cabe en el contexto con la historia y lo que salga
        // When the joined text is over the limit, non-detailed months whose summary is longer than
        // 500 characters are cut to 500 plus an ellipsis; detailed months stay whole. The length
        // is not checked again afterwards.
        if (monthsText.Length > maxChars) {
            monthsText = string.Join("\n\n", months.Select(m => $"{MonthName(m.Period)}: {(m.Detailed || m.Summary.Length <= 500 ? m.Summary : m.Summary[..500] + "…")}"));
        }
        // A cap of 600 × 2.6 + 40 = 1600 tokens for the story.
        var storyBrain = Brain(settings, 600);
        string storyPrompt =
            $"Con estos resúmenes mes a mes, escribe la historia de la amistad entre {owner} y {person} en español, en tercera " +
            "persona, en 400 a 600 palabras: cómo empezó, sus etapas, los momentos más importantes, cuándo y cómo empezó a " +
            "enfriarse, qué pasó al final y qué señales hubo. Sé fiel a los resúmenes y no juzgues a nadie. Sin títulos ni listas.";
        string story = await storyBrain.ReplyAsync(storyPrompt, [new ValnenoTurn(FromUser: true, monthsText)], cancellationToken).ConfigureAwait(false);

        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Setting this summary is what counts the last step as done in GetStories.
        command.CommandText = "UPDATE valneno_stories SET summary = $summary, updated_at = $now WHERE id = $id";
        command.Parameters.AddWithValue("$summary", Clean(story));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$id", storyId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// error is written as NULL for any status without one, which clears an earlier error message;
    /// every status change also updates updated_at.
    /// </summary>
    private void SetStatus(long storyId, string status, string? error) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE valneno_stories SET status = $status, error = $error, updated_at = $now WHERE id = $id";
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$error", error is null ? DBNull.Value : error);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$id", storyId);
        command.ExecuteNonQuery();
    }

    private void Execute(string sql) {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
