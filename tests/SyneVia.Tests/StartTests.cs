using System.Net;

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
        Assert.Equal("v1", (await ProgramFixture.JsonAsync(info)).GetProperty("apiVersion").GetString());
    }
}
