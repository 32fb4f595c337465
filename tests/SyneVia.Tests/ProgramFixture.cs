// Starts the program once for all tests, through the launcher's own first start (administrator typed
// in on standard input, provisioning, IrisCoreHost, LAN), then moves the LAN to free ports through
// the LAN settings. The core's lock allows one host per machine.
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using SyneVia.Core.Hosting;
using SyneVia.Core.Models;
using SyneVia.Core.Services;
using SyneVia.Launcher;

namespace SyneVia.Tests;

public sealed class ProgramFixture : IAsyncLifetime
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "synevia-tests-" + Guid.NewGuid().ToString("N"));
    public IrisCoreHost Host { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Console.SetIn(new StringReader($"{Admin}\n{Password}\n"));
        Host = await Program.StartAsync(["--bootstrap", Path.Combine(Root, "bootstrap.json")]);
        await Host.PauseLanAsync();
        Host.Settings.ServerPort = FreePort();
        Host.Settings.ServerHttpsPort = FreePort();
        await Host.ResumeLanAsync();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Host.Lan.Port}") };
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Host.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public const string Password = "Clave-Segura-2026!";
    /// <summary>The administrator that the first start asks for.</summary>
    public const string Admin = "admin";

    /// <summary>
    /// Creates an active account as the installer does and opens a device session for it as the
    /// login route does (the route itself allows 10 logins a minute per address).
    /// </summary>
    public async Task<HttpClient> SignInAsync(string username, UserRole role = UserRole.User)
    {
        var user = await Host.Users.CreateUserAsync(username, username, Password, role, null, null, $"{username}@example.test");
        var token = Host.Sessions.CreateDeviceSession(user.Id, "127.0.0.1",
            new DeviceSessionInfo { Id = "device-" + username, Name = "Test", Platform = "android", AppVersion = "1.0" }).AccessToken;
        var client = new HttpClient { BaseAddress = Http.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    public Task<HttpResponseMessage> LoginAsync(string username, string password) =>
        Http.PostAsJsonAsync("/api/v1/auth/login", new
        {
            username, password,
            // Another device than SignInAsync's: a login from the same device replaces its session.
            device = new { id = "phone-" + username, name = "Test", platform = "android", appVersion = "1.0" },
        });

    /// <summary>Uploads a file in one part through the resumable upload API; returns its path.</summary>
    public static async Task<string> UploadAsync(HttpClient client, string name, byte[] data, string folder = "")
    {
        var created = await client.PostAsJsonAsync("/api/v1/uploads", new { fileName = name, size = data.Length, targetPath = folder, conflictPolicy = "fail" });
        var id = (await JsonAsync(created)).GetProperty("uploadId").GetString();
        var part = new ByteArrayContent(data);
        part.Headers.ContentRange = new(0, data.Length - 1, data.Length);
        (await client.PatchAsync($"/api/v1/uploads/{id}", part)).EnsureSuccessStatusCode();
        var done = (await client.PostAsync($"/api/v1/uploads/{id}/complete", null)).EnsureSuccessStatusCode();
        return (await JsonAsync(done)).GetProperty("item").GetProperty("path").GetString()!;
    }

    /// <summary>A 1x1 PNG image.</summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>Full path of a stand-in under the repository's stubs/ folder.</summary>
    public static string StubPath(string relative) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs", relative));

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
        => (await response.Content.ReadFromJsonAsync<JsonElement>());
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture>;
