/*
 * Valneno, the assistant: stores each user's conversation and memories in SQLite (valneno_messages,
 * valneno_memories), builds the brain chosen in settings (local Ollama or Anthropic), and turns a
 * user message or a greeting into a brain call whose answer is stored as Valneno's turn.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services.Valneno;

/// <summary>
/// Stores each user's Valneno conversation and memories in SQLite and turns a user message or a
/// greeting into a call to the configured brain. GetBrainSettings reads the valneno.* keys from
/// SettingsService, and CreateBrain builds AnthropicBrain or OllamaBrain from them on every call,
/// so a settings change takes effect on the next message. ChatAsync stores the user's turn first;
/// AnswerAsync then reads back the recent turns and all memories, builds the system prompt and
/// stores the brain's answer. The awake flag lives in the static ValnenoPower, which this class
/// sets after a successful answer and asks to sleep when the brain call fails.
/// </summary>
public sealed class ValnenoService(Data.Database database, SettingsService settings)
{
    public const string KeyProvider = "valneno.provider";
    public const string KeyOllamaUrl = "valneno.ollama.url";
    public const string KeyOllamaModel = "valneno.ollama.model";
    public const string KeyAnthropicUrl = "valneno.anthropic.url";
    public const string KeyAnthropicModel = "valneno.anthropic.model";
    public const string KeyAnthropicKey = "valneno.anthropic.key";
    public const string KeyIdleMinutes = "valneno.idle_minutes";

    /// <summary>Turns of recent history sent to the brain with each message.</summary>
    private const int HistoryTurns = 20;

    /// <summary>
    /// Passes 30 as the fallback to GetInt and clamps the result to between one minute and one day,
    /// so a stored 0 becomes 1 and 5000 becomes 1440.
    /// </summary>
    public int GetIdleMinutes() => Math.Clamp(settings.GetInt(KeyIdleMinutes, 30), 1, 24 * 60);

    public ValnenoBrainSettings GetBrainSettings()
    {
        var defaults = new ValnenoBrainSettings();
        // Each key falls back on the record's default only when Get returns null; an empty string
        // from Get is kept, and an empty AnthropicUrl makes AnthropicBrain use the client's
        // default endpoint.
        return new ValnenoBrainSettings
        {
            Provider = settings.Get(KeyProvider) ?? defaults.Provider,
            OllamaUrl = settings.Get(KeyOllamaUrl) ?? defaults.OllamaUrl,
            OllamaModel = settings.Get(KeyOllamaModel) ?? defaults.OllamaModel,
            AnthropicUrl = settings.Get(KeyAnthropicUrl) ?? defaults.AnthropicUrl,
            AnthropicModel = settings.Get(KeyAnthropicModel) ?? defaults.AnthropicModel,
            AnthropicKey = settings.Get(KeyAnthropicKey) ?? defaults.AnthropicKey,
        };
    }

    public IValnenoBrain CreateBrain() => CreateBrain(GetBrainSettings());

    /// <summary>
    /// Only "anthropic", in any letter case, selects AnthropicBrain; any other provider value,
    /// including an unknown one, gives OllamaBrain.
    /// </summary>
    public static IValnenoBrain CreateBrain(ValnenoBrainSettings s) =>
        string.Equals(s.Provider, "anthropic", StringComparison.OrdinalIgnoreCase)
            ? new AnthropicBrain(s.AnthropicKey, s.AnthropicModel, s.AnthropicUrl)
            : new OllamaBrain(s.OllamaUrl, s.OllamaModel);

    /// <summary>Null when the brain answers, otherwise the problem. <paramref name="wake"/> also marks Valneno awake.</summary>
    public async Task<string?> CheckBrainAsync(bool wake, CancellationToken cancellationToken)
    {
        // Null from CheckAsync becomes an empty string so that both the wake test and the return
        // value can rely on Length.
        var problem = await CreateBrain().CheckAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
        // ValnenoPower.WakeAsync builds a fresh brain and checks it again; it throws
        // InvalidOperationException if that check reports a problem, and throws on a cancelled
        // token instead of returning.
        if (wake && problem.Length == 0) await ValnenoPower.WakeAsync(GetBrainSettings(), cancellationToken).ConfigureAwait(false);
        return problem.Length == 0 ? null : problem;
    }

    public Task WakeAsync(CancellationToken cancellationToken) => ValnenoPower.WakeAsync(GetBrainSettings(), cancellationToken);

    public Task SleepAsync() => ValnenoPower.SleepAsync();

    /// <summary>Newest <paramref name="limit"/> messages before the id cursor, returned oldest first.</summary>
    public List<ValnenoMessage> GetMessages(Guid userId, int limit, long? before)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Sorting newest first under LIMIT keeps the most recent rows, and the $before IS NULL
        // test makes the cursor optional.
        command.CommandText = """
            SELECT id, role, content, source, mood, created_at FROM valneno_messages
            WHERE user_id = $user AND ($before IS NULL OR id < $before) ORDER BY id DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        // A missing cursor is bound as DBNull so that the IS NULL branch matches every row.
        command.Parameters.AddWithValue("$before", before is long b ? b : DBNull.Value);
        // A negative limit becomes 0, which returns an empty list.
        command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
        var list = new List<ValnenoMessage>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Any role other than "user" reads as Valneno's turn; source is read as non-null
            // because Store always writes one, and created_at parses the round-trip text that
            // Store writes.
            list.Add(new ValnenoMessage(reader.GetInt64(0), reader.GetString(1) == "user", reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4), DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture)));
        }
        // Flips the rows to oldest first: with ids 1 to 50, limit 20 and before 40, the query
        // yields 39 down to 20 and the list holds 20 to 39.
        list.Reverse();
        return list;
    }

    public List<ValnenoMemory> GetMemories(Guid userId)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Ordering by id returns memories in the order they were added.
        command.CommandText = "SELECT id, kind, content, created_at FROM valneno_memories WHERE user_id = $user ORDER BY id";
        command.Parameters.AddWithValue("$user", userId.ToString());
        var list = new List<ValnenoMemory>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ValnenoMemory(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
        }
        return list;
    }

    public ValnenoMemory AddMemory(Guid userId, string kind, string content)
    {
        content = content.Trim();
        // The length limit applies after trimming, so whitespace-only content is refused; kind is
        // stored exactly as given.
        if (content.Length is 0 or > 2000) throw new ArgumentException("El recuerdo debe tener entre 1 y 2000 caracteres.");
        var now = DateTimeOffset.UtcNow;
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Both statements run on the same connection, so last_insert_rowid is the id of this
        // insert, and ExecuteScalar returns it.
        command.CommandText = """
            INSERT INTO valneno_memories (user_id, kind, content, created_at) VALUES ($user, $kind, $content, $now);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$now", now.ToString("O", CultureInfo.InvariantCulture));
        return new ValnenoMemory(Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture), kind, content, now);
    }

    public bool DeleteMemory(Guid userId, long id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Matching user_id as well means that another user's memory id deletes nothing and returns
        // false.
        command.CommandText = "DELETE FROM valneno_memories WHERE id = $id AND user_id = $user";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$user", userId.ToString());
        return command.ExecuteNonQuery() > 0;
    }

    public async Task<ValnenoReply> ChatAsync(User user, string message, string source, CancellationToken cancellationToken)
    {
        message = message.Trim();
        if (message.Length is 0 or > 4000) throw new ArgumentException("El mensaje debe tener entre 1 y 4000 caracteres.");
        // The user's turn is stored before the brain is called, so it stays in the history even
        // when the reply comes back asleep, and AnswerAsync finds it among the recent turns.
        Store(user.Id, "user", message, source, null);
        return await AnswerAsync(user, source, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The greeting instruction is only added to the turns sent and is never stored, so the history
    /// later holds Valneno's greeting without the prompt that asked for it.
    /// </summary>
    public Task<ValnenoReply> GreetAsync(User user, string source, CancellationToken cancellationToken) =>
        AnswerAsync(user, source, "(El usuario acaba de abrir Valneno. Salúdalo con una frase corta.)", cancellationToken);

    /// <summary>Calls the brain with recent history; an unreachable brain gives an Asleep reply that is not stored.</summary>
    private async Task<ValnenoReply> AnswerAsync(User user, string source, string? extra, CancellationToken cancellationToken)
    {
        var turns = GetMessages(user.Id, HistoryTurns, null).Select(m => new ValnenoTurn(m.FromUser, m.Text)).ToList();
        if (extra is not null) turns.Add(new ValnenoTurn(true, extra));
        // Uses FirstName unless it is blank, then DisplayName unless it is empty, then Username.
        var name = !string.IsNullOrWhiteSpace(user.FirstName) ? user.FirstName : user.DisplayName.Length > 0 ? user.DisplayName : user.Username;
        var memories = GetMemories(user.Id);
        // Each memory becomes a "- " line under a heading; with no memories the prompt is only the
        // opening sentence.
        var system = $"Eres Valneno, el asistente de SyneVia. Hablas con {name}, en español, breve y cercano." +
            (memories.Count == 0 ? string.Empty : "\nLo que recuerdas de " + name + ":\n" + string.Join("\n", memories.Select(m => "- " + m.Content)));
        string text;
        try
        {
            // The filter below catches every failure of this call, including an
            // OperationCanceledException raised while this token is not cancelled; a cancellation
            // through this token propagates to the caller.
            text = await CreateBrain().ReplyAsync(system, turns, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // SleepAsync clears Awake only when no Hold is active; the failure text goes back to
            // the user, and nothing is stored.
            await ValnenoPower.SleepAsync().ConfigureAwait(false);
            return new ValnenoReply("Estoy dormido: " + ex.Message, "sleepy", [], true);
        }
        // A successful answer marks Valneno awake and moves LastActivity forward.
        ValnenoPower.Awake = true;
        ValnenoPower.Touch();
        const string mood = "neutral";
        // The stored mood is always neutral here, and the reply's Actions list is always empty.
        Store(user.Id, "assistant", text, source, mood);
        return new ValnenoReply(text, mood, [], false);
    }

    private void Store(Guid userId, string role, string content, string source, string? mood)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO valneno_messages (user_id, role, content, source, mood, created_at) VALUES ($user, $role, $content, $source, $mood, $now)
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$source", source);
        command.Parameters.AddWithValue("$mood", mood is null ? DBNull.Value : mood);
        // The round-trip "O" format in invariant culture is what GetMessages and GetMemories parse
        // back.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }
}
