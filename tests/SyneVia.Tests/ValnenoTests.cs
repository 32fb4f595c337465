using System.Diagnostics;
using System.Net.Http.Json;
using SyneVia.Core.Services.Valneno;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class ValnenoTests(ProgramFixture program)
{
    [Fact]
    public async Task WakesAgainstTheOllamaStandInAndChats()
    {
        using var client = await program.SignInAsync("nora");
        var state = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/state"));
        Assert.False(state.GetProperty("awake").GetBoolean());

        var port = ProgramFixture.FreePort();
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/ollama/ollama_stub.py"));
        using var ollama = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" {port} gemma3") { RedirectStandardError = true })!;
        try
        {
            program.Host.Settings.Set(ValnenoService.KeyOllamaUrl, $"http://127.0.0.1:{port}");
            program.Host.Settings.Set(ValnenoService.KeyOllamaModel, "gemma3");
            await Task.Delay(1000);
            Assert.True((await client.PostAsync("/api/v1/valneno/wake", null)).IsSuccessStatusCode);
            var reply = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/valneno/chat",
                new { message = "hola valneno", source = "app" }));
            Assert.False(reply.GetProperty("asleep").GetBoolean(), reply.ToString());
            Assert.Contains("hola valneno", reply.GetProperty("text").GetString());
        }
        finally
        {
            ollama.Kill();
            await client.PostAsync("/api/v1/valneno/sleep", null);
        }
    }
}
