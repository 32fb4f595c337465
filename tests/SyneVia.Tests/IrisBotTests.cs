using System.Net;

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
        await program.Host.IrisBot.SetAccessAsync(Guid.Empty, ines.Id, true);
        var status = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/iris-bot"));
        Assert.False(status.GetProperty("starting").GetBoolean());
    }
}
