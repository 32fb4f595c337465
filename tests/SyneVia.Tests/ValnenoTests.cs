/*
 * Tests Valneno's chat, memory and story jobs against a local Python process started from the
 * repository's stubs folder, set as the Ollama URL and model in the host's shared settings. The
 * class implements IAsyncLifetime, so xUnit starts a new process on a free port before each test.
 * After each test it puts Valneno to sleep and kills the process. The provider test sets the
 * provider back to local in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SyneVia.Core.Services.Valneno;

namespace SyneVia.Tests;

/// <summary>Valneno's jobs against the Ollama stand-in, pointed at through the brain settings.</summary>
[Collection("program")]
public sealed class ValnenoTests : IAsyncLifetime
{
    private readonly ProgramFixture _program;
    /// <summary>
    /// The script process, started in InitializeAsync and killed in DisposeAsync.
    /// </summary>
    private Process _ollama = null!;

    public ValnenoTests(ProgramFixture program) => _program = program;

    public async Task InitializeAsync()
    {
        var port = ProgramFixture.FreePort();
        var stub = ProgramFixture.StubPath("ollama/ollama_stub.py");
        // The script gets the port and the model name as arguments. The same port then goes into
        // the Ollama URL, so the host's requests reach this process.
        _ollama = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" {port} gemma3") { RedirectStandardError = true })!;
        _program.Host.Settings.Set(ValnenoService.KeyOllamaUrl, $"http://127.0.0.1:{port}");
        _program.Host.Settings.Set(ValnenoService.KeyOllamaModel, "gemma3");
        // A fixed one-second wait gives the script time to start listening; nothing checks that it
        // did.
        await Task.Delay(1000);
    }

    public async Task DisposeAsync()
    {
        // Valneno is put to sleep before the script is killed, and
        // WakesChatsGreetsAndKeepsMessagesAndMemories expects to find it asleep when it starts.
        await ValnenoPower.SleepAsync();
        _ollama.Kill();
    }

    [Fact]
    public async Task WakesChatsGreetsAndKeepsMessagesAndMemories()
    {
        using var client = await _program.SignInAsync("nora");
        var state = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/state"));
        Assert.False(state.GetProperty("awake").GetBoolean());
        Assert.True((await client.PostAsync("/api/v1/valneno/wake", null)).IsSuccessStatusCode);
        // The test expects the reply text to include the message sent, and the reply JSON is shown
        // if the asleep check fails.
        var reply = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/chat",
            new { message = "hola valneno", source = "app" }));
        Assert.False(reply.GetProperty("asleep").GetBoolean(), reply.ToString());
        Assert.Contains("hola valneno", reply.GetProperty("text").GetString());
        Assert.True((await client.PostAsync("/api/v1/valneno/greet", null)).IsSuccessStatusCode);
        var messages = await client.GetStringAsync("/api/v1/valneno/messages");
        Assert.Contains("hola valneno", messages);

        // The id returned for the new memory builds the DELETE path. After the deletion the list
        // must no longer hold the text.
        var memory = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/memories", new { content = "Le gusta el mar" }));
        Assert.Contains("Le gusta el mar", await client.GetStringAsync("/api/v1/valneno/memories"));
        Assert.True((await client.DeleteAsync($"/api/v1/valneno/memories/{memory.GetProperty("id")}")).IsSuccessStatusCode);
        Assert.DoesNotContain("Le gusta el mar", await client.GetStringAsync("/api/v1/valneno/memories"));

        Assert.True((await client.PostAsync("/api/v1/valneno/sleep", null)).IsSuccessStatusCode);
        Assert.False((await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/state"))).GetProperty("awake").GetBoolean());
    }

    [Fact]
    public async Task AnsweredChatWakesValnenoAndTheHistoryShowsNoBrainProblem()
    {
        using var client = await _program.SignInAsync("ramon");
        // Valneno is put to sleep first. The chat must still get an answer, leave Valneno awake,
        // and keep brainProblem null in the history.
        Assert.True((await client.PostAsync("/api/v1/valneno/sleep", null)).IsSuccessStatusCode);
        var reply = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/chat", new { message = "¿sigues ahí?", source = "app" }));
        Assert.False(reply.GetProperty("asleep").GetBoolean(), reply.ToString());
        Assert.True((await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/state"))).GetProperty("awake").GetBoolean());
        var history = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/messages"));
        Assert.Equal(JsonValueKind.Null, history.GetProperty("brainProblem").ValueKind);
    }

    [Fact]
    public async Task AnthropicBrainAnswersThroughItsBaseUrl()
    {
        using var client = await _program.SignInAsync("pilar");
        var settings = _program.Host.Settings;
        settings.Set(ValnenoService.KeyProvider, "anthropic");
        // The Anthropic URL points at the same local script.
        settings.Set(ValnenoService.KeyAnthropicUrl, settings.Get(ValnenoService.KeyOllamaUrl));
        settings.Set(ValnenoService.KeyAnthropicModel, "claude-prueba");
        try
        {
            // With an empty key, wake answers 503; once a key is set, wake succeeds and chat
            // answers.
            settings.Set(ValnenoService.KeyAnthropicKey, "");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.PostAsync("/api/v1/valneno/wake", null)).StatusCode);
            settings.Set(ValnenoService.KeyAnthropicKey, "clave-de-prueba");
            Assert.True((await client.PostAsync("/api/v1/valneno/wake", null)).IsSuccessStatusCode);
            var reply = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/chat", new { message = "qué tal la nube", source = "app" }));
            Assert.Contains("qué tal la nube", reply.GetProperty("text").GetString());
        }
        finally { settings.Set(ValnenoService.KeyProvider, "local"); }
    }

    [Fact]
    public async Task ChatExportBecomesAStoryThatIsReadToTheEnd()
    {
        using var client = await _program.SignInAsync("oscar");
        // Three lines in the export format "d/m/yy, h:mm - Sender: text" from two senders. The
        // preview must count 3 messages and 2 senders.
        var chat = "12/3/24, 10:15 - Oscar: ¿Vamos al mar el sábado?\n12/3/24, 10:17 - Paula: Sí, llevo la tortilla\n13/3/24, 9:02 - Oscar: Salimos a las nueve\n";
        var path = await ProgramFixture.UploadAsync(client, "chat.txt", Encoding.UTF8.GetBytes(chat));
        var preview = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/stories/preview", new { paths = new[] { path } }));
        Assert.Equal(3, preview.GetProperty("messages").GetInt32());
        Assert.Equal(2, preview.GetProperty("senders").GetArrayLength());

        // A request whose me and other are both Oscar is refused with 400. The same request with
        // other set to Paula is created with 201.
        var same = await client.PostAsJsonAsync("/api/v1/valneno/stories", new { paths = new[] { path }, title = "Playa", person = "Paula", me = "Oscar", other = "Oscar" });
        Assert.Equal(HttpStatusCode.BadRequest, same.StatusCode);
        var created = await client.PostAsJsonAsync("/api/v1/valneno/stories", new { paths = new[] { path }, title = "Playa", person = "Paula", me = "Oscar", other = "Paula" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await ProgramFixture.JsonAsync(created)).GetProperty("id").GetInt64();
        var edited = await client.PutAsJsonAsync($"/api/v1/valneno/stories/{id}", new { narrative = "Es mi prima" });
        Assert.Equal("Es mi prima", (await ProgramFixture.JsonAsync(edited)).GetProperty("narrative").GetString());

        Assert.True((await client.PostAsync($"/api/v1/valneno/stories/{id}/start", null)).IsSuccessStatusCode);
        var status = "";
        // Polls every 500 ms for up to 60 tries (30 seconds) until the status is done or error.
        for (var i = 0; i < 60 && status is not ("done" or "error"); i++)
        {
            await Task.Delay(500);
            var stories = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/stories"));
            status = stories.GetProperty("stories")[0].GetProperty("status").GetString();
        }
        Assert.Equal("done", status);
        // Pausing a finished story still answers 202. Once the story is deleted, starting it
        // answers 404.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync($"/api/v1/valneno/stories/{id}/pause", null)).StatusCode);
        Assert.True((await client.DeleteAsync($"/api/v1/valneno/stories/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/v1/valneno/stories/{id}/start", null)).StatusCode);
    }

    [Fact]
    public async Task StoryPausedRightAfterStartEndsPaused()
    {
        using var client = await _program.SignInAsync("sara");
        var chat = "12/3/24, 10:15 - Sara: ¿Cenamos?\n12/3/24, 10:17 - Leo: Vale\n";
        var path = await ProgramFixture.UploadAsync(client, "chat.txt", Encoding.UTF8.GetBytes(chat));
        var created = await client.PostAsJsonAsync("/api/v1/valneno/stories", new { paths = new[] { path }, title = "Cena", person = "Leo", me = "Sara", other = "Leo" });
        var id = (await ProgramFixture.JsonAsync(created)).GetProperty("id").GetInt64();
        Assert.True((await client.PostAsync($"/api/v1/valneno/stories/{id}/start", null)).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync($"/api/v1/valneno/stories/{id}/pause", null)).StatusCode);
        var story = default(JsonElement);
        // The first pass always fetches, because the default JsonElement has no properties. After
        // that the loop polls every 250 ms, up to 40 tries (10 seconds), while the status is
        // processing.
        for (var i = 0; i < 40 && (i == 0 || story.GetProperty("status").GetString() == "processing"); i++)
        {
            await Task.Delay(250);
            story = (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/stories"))).GetProperty("stories")[0];
        }
        // A pause sent right after start must leave the story paused, not done.
        Assert.True(story.GetProperty("status").GetString() == "paused", story.ToString());
    }
}
