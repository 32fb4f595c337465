using System.Net;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class AccountTests(ProgramFixture program)
{
    [Fact]
    public async Task SignedInUserReadsOwnAccount()
    {
        using var client = await program.SignInAsync("marta");
        var me = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/auth/me"));
        Assert.Equal("marta", me.GetProperty("user").GetProperty("username").GetString());
    }

    [Fact]
    public async Task WrongPasswordAndMissingTokenAreRefused()
    {
        using var client = await program.SignInAsync("jorge");
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.LoginAsync("jorge", "otra-clave-123")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.GetAsync("/api/v1/auth/me")).StatusCode);
    }
}
