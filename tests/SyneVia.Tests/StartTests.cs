using System.Net;
using System.Security.Cryptography;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class StartTests(ProgramFixture program)
{
    [Fact]
    public async Task StartedProgramAnswersHealthAndServerInfo()
    {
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
