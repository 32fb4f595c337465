/*
 * Tests the bot control API. Status needs a per-user access grant, and start needs more than
 * access. A start without a stored token fails, and a bot process started by the test is seen
 * online, entered through a panel session and stopped. Grants, services, the bot folder and the
 * panel and control URLs are set directly on the host's IrisBot service and settings, then checked
 * through HTTP.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyneVia.Core.Services.IrisBot;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class IrisBotTests(ProgramFixture program)
{
    [Fact]
    public async Task StatusNeedsTheAdminsGrant()
    {
        using var client = await program.SignInAsync("ines");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/v1/iris-bot")).StatusCode);
        var ines = program.Host.Users.GetByUsername("ines")!;
        // Grants access through the service directly, with Guid.Empty as the first argument.
        await program.Host.IrisBot.SetAccessAsync(Guid.Empty, ines.Id, true);
        var status = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/iris-bot"));
        Assert.False(status.GetProperty("starting").GetBoolean());
        // Access alone doesn't allow turning it on.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/v1/iris-bot/start", null)).StatusCode);
    }

    /// <summary>
    /// Polls status every 250 ms, up to 40 times (about 10 seconds), until done returns true. The
    /// assignment inside the condition passes each fresh status to done. If done never returns
    /// true, the last status read is returned, so the caller's assertion fails on it.
    /// </summary>
    private async Task<JsonElement> StatusWhenAsync(HttpClient client, Func<JsonElement, bool> done)
    {
        var status = default(JsonElement);
        for (var i = 0; i < 40 && !done(status = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/iris-bot"))); i++)
            await Task.Delay(250);
        return status;
    }

    [Fact]
    public async Task StartWithoutTokenIsRefusedAndTheRunningBotIsEnteredAndStopped()
    {
        using var client = await program.SignInAsync("tomas");
        var bot = program.Host.IrisBot;
        var tomas = program.Host.Users.GetByUsername("tomas")!;
        await bot.SetAccessAsync(Guid.Empty, tomas.Id, true);
        await bot.SetServicesAsync(Guid.Empty, tomas.Id, IrisBotServices.Everything);
        // Even with access and every service granted, start answers 409 while the bot's folder and
        // URLs are not set yet.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/v1/iris-bot/start", null)).StatusCode);

        // The bot stand-in, in a folder of its own, on free ports set in the bot's settings.
        var folder = Directory.CreateDirectory(Path.Combine(program.Root, "IrisBot")).FullName;
        var stub = ProgramFixture.StubPath("irisbot");
        // The script is copied into its own folder, and an iris_control subfolder is created next
        // to it.
        File.Copy(Path.Combine(stub, "iniciar_unificado.py"), Path.Combine(folder, "iniciar_unificado.py"));
        Directory.CreateDirectory(Path.Combine(folder, "iris_control"));
        bot.SetBotDirectory(folder);
        // The panel and control URLs get free ports, so the script can listen on them.
        program.Host.Settings.Set(IrisBotService.KeyPanelUrl, $"http://127.0.0.1:{ProgramFixture.FreePort()}");
        program.Host.Settings.Set(IrisBotService.KeyControlUrl, $"http://127.0.0.1:{ProgramFixture.FreePort()}");

        // No Discord token has been stored, so the start ends without running the bot.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/api/v1/iris-bot/start", null)).StatusCode);
        // Waits until starting turns false before reading the result of that start.
        var last = (await StatusWhenAsync(client, s => !s.GetProperty("starting").GetBoolean())).GetProperty("lastResult");
        Assert.False(last.GetProperty("success").GetBoolean());
        Assert.Contains("token", last.GetProperty("message").GetString());

        // The bot running as the runner starts it: the panel answers and the app enters it by ticket.
        var info = new ProcessStartInfo("python3", "iniciar_unificado.py") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // The script receives the same data path and URLs the service holds, through environment
        // variables.
        info.Environment["IRIS_DATA_DIR"] = bot.DataPath;
        info.Environment["IRIS_PANEL_URL"] = bot.PanelUri.ToString();
        info.Environment["IRIS_CONTROL_URL"] = bot.ControlUri.ToString();
        using var process = Process.Start(info)!;
        try
        {
            Assert.True((await StatusWhenAsync(client, s => s.GetProperty("online").GetBoolean())).GetProperty("online").GetBoolean());
            var entry = (await ProgramFixture.JsonAsync(await client.PostAsync("/api/v1/iris-bot/panel-session", null))).GetProperty("url").GetString();
            // A fresh client with a cookie container follows the entry URL like a browser and
            // keeps any cookie set on entry.
            using var browser = new HttpClient(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = program.Http.BaseAddress };
            Assert.Contains("Hola, tomas", await browser.GetStringAsync(entry));

            var stop = await ProgramFixture.JsonAsync(await client.PostAsync("/api/v1/iris-bot/stop", null));
            Assert.True(stop.GetProperty("askedStop").GetBoolean());
            // Asking to stop must make the process exit within 5 seconds.
            Assert.True(process.WaitForExit(5000));
            Assert.Contains("Apagado pedido", (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/iris-bot/log"))).GetProperty("text").GetString());
        }
        finally { if (!process.HasExited) process.Kill(); }
    }
}
