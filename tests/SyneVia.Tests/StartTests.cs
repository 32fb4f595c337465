/*
 * Covers start-up. The fixture's program answers health and server info over HTTP, and over HTTPS
 * it serves the certificate whose fingerprint it publishes. The administrator typed in at first
 * start can sign in through both login routes and work with files. A separate launcher run in its
 * own temporary folder shows that a second start asks nothing and that Main returns on SIGTERM;
 * that test swaps Console.In and Console.Out and puts them back in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SyneVia.Launcher;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class StartTests(ProgramFixture program)
{
    [Fact]
    public async Task StartedProgramAnswersHealthAndServerInfo()
    {
        // The fixture passed this bootstrap path to StartAsync, so the first start must have
        // written the file there.
        Assert.True(File.Exists(Path.Combine(program.Root, "bootstrap.json")));
        var health = await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/health"));
        Assert.Equal("ok", health.GetProperty("status").GetString());
        var info = await program.Http.GetAsync("/api/v1/server/info");
        Assert.Equal(HttpStatusCode.OK, info.StatusCode);
        var infoJson = await ProgramFixture.JsonAsync(info);
        Assert.Equal("v1", infoJson.GetProperty("apiVersion").GetString());

        // The HTTPS port answers with the stored certificate whose fingerprint the server publishes.
        string? served = null;
        using var https = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => { served = certificate!.GetCertHashString(HashAlgorithmName.SHA256); return true; },
        });
        var secure = await https.GetAsync($"https://127.0.0.1:{program.Host.Settings.ServerHttpsPort}/api/v1/health");
        Assert.Equal(HttpStatusCode.OK, secure.StatusCode);
        Assert.Equal(infoJson.GetProperty("tls").GetProperty("fingerprintSha256").GetString(), served, StringComparer.OrdinalIgnoreCase);
    }
}

[Collection("program")]
public sealed class FirstStartTests(ProgramFixture program)
{
    [Fact]
    public async Task AdministratorTypedInAtTheFirstStartSignsInAndWorksWithFiles()
    {
        var login = await program.LoginAsync(ProgramFixture.Admin, ProgramFixture.Password);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // /api/login is a separate route from /api/v1/auth/login, and both must accept the
        // administrator's credentials.
        var browser = await program.Http.PostAsJsonAsync("/api/login", new { username = ProgramFixture.Admin, password = ProgramFixture.Password });
        Assert.Equal(HttpStatusCode.OK, browser.StatusCode);

        using var admin = new HttpClient { BaseAddress = program.Http.BaseAddress };
        admin.DefaultRequestHeaders.Authorization = new("Bearer", (await ProgramFixture.JsonAsync(login)).GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/auth/profile", new { username = ProgramFixture.Admin, firstName = "Ana", lastName = "Admin" })).StatusCode);
        Assert.True((await admin.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Inicio" })).IsSuccessStatusCode);
        await ProgramFixture.UploadAsync(admin, "hola.txt", "hola"u8.ToArray(), "Inicio");
        // Exactly one hola.txt may exist anywhere below Root/Storage. Single also fails if another
        // test has written a file with that name.
        Assert.Single(Directory.GetFiles(Path.Combine(program.Root, "Storage"), "hola.txt", SearchOption.AllDirectories));
    }
}

/// <summary>Runs the launcher's Main on a program of its own: the core's lock allows one host per machine.</summary>
public sealed class LauncherMainTests
{
    [Fact]
    public async Task SecondStartAsksNothingPrintsThePairingCodeAndEndsOnSigterm()
    {
        var root = Path.Combine(Path.GetTempPath(), "synevia-main-" + Guid.NewGuid().ToString("N"));
        string[] args = ["--bootstrap", Path.Combine(root, "bootstrap.json")];
        var (input, output) = (Console.In, Console.Out);
        try
        {
            // First-start input: ana as the administrator, a password that is too short and must
            // draw the "al menos 10 caracteres" message, then the fixture's password.
            Console.SetIn(new StringReader("ana\ncorta\n" + ProgramFixture.Password + "\n"));
            var first = new StringWriter();
            Console.SetOut(first);
            await using (var host = await Program.StartAsync(args))
            {
                host.Settings.ServerPort = ProgramFixture.FreePort();
                host.Settings.ServerHttpsPort = ProgramFixture.FreePort();
            }
            Assert.Contains("al menos 10 caracteres", first.ToString());

            // With empty input, the second start must reach the pairing code without reading a
            // line.
            Console.SetIn(new StringReader(""));
            var second = new StringWriter();
            // Synchronized because Main may write from other threads while the loop below calls
            // ToString.
            Console.SetOut(TextWriter.Synchronized(second));
            var main = Program.Main(args);
            // Polls every 100 ms until the pairing code line appears or Main ends. An early end
            // fails the next assertion, which shows the captured output.
            while (!main.IsCompleted && !second.ToString().Contains("Código de emparejamiento: "))
                await Task.Delay(100);
            Assert.False(main.IsCompleted, second.ToString());
            // Sends SIGTERM to the test process itself through the kill command, so this test
            // needs a Unix-like system. Main must then finish within 30 seconds.
            Process.Start("kill", ["-TERM", Environment.ProcessId.ToString()]).WaitForExit();
            Assert.Same(main, await Task.WhenAny(main, Task.Delay(TimeSpan.FromSeconds(30))));
            // Awaiting rethrows any exception Main ended with.
            await main;
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
