/*
 * Tests API registration with and without an invitation code. An admin's invitation opens an
 * account at once but works only once, while an open sign-up waits for approval.
 */
using System.Net;
using System.Net.Http.Json;
using SyneVia.Core.Models;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class InvitationTests(ProgramFixture program)
{
    /// <summary>
    /// A null inviteCode means open sign-up. Each username gets its own device id.
    /// </summary>
    private Task<HttpResponseMessage> RegisterAsync(string username, string? inviteCode) =>
        program.Http.PostAsJsonAsync("/api/v1/auth/register", new
        {
            username, password = ProgramFixture.Password, firstName = "Nombre", lastName = "Apellido",
            email = $"{username}@example.test", inviteCode,
            device = new { id = "phone-" + username, name = "Test", platform = "android", appVersion = "1.0" },
        });

    [Fact]
    public async Task InvitationCodeOpensAnAccountOnceAndOpenSignUpWaitsForApproval()
    {
        await program.SignInAsync("yago", UserRole.Admin);
        var admin = program.Host.Users.GetByUsername("yago")!;
        // The invitation is made directly through the host's service, not over HTTP.
        var invitation = program.Host.Invitations.Create(admin.Id);

        var invited = await RegisterAsync("zoe", invitation.Code);
        Assert.True(invited.StatusCode == HttpStatusCode.Created, await invited.Content.ReadAsStringAsync());
        using var zoe = new HttpClient { BaseAddress = program.Http.BaseAddress };
        // The 201 response carries an access token that works right away on /auth/me.
        zoe.DefaultRequestHeaders.Authorization = new("Bearer", (await ProgramFixture.JsonAsync(invited)).GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await zoe.GetAsync("/api/v1/auth/me")).StatusCode);
        // A second registration with the same code answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await RegisterAsync("zoe2", invitation.Code)).StatusCode);

        var open = await RegisterAsync("abel", null);
        // Without a code the registration answers 202, a repeated username answers 409, and the
        // account cannot sign in yet.
        Assert.Equal(HttpStatusCode.Accepted, open.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await RegisterAsync("abel", null)).StatusCode);
        Assert.False((await program.LoginAsync("abel", ProgramFixture.Password)).IsSuccessStatusCode);
    }
}
