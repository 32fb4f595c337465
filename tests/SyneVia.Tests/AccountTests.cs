/*
 * Integration tests of accounts and sessions over HTTP against the shared program of the "program"
 * collection. Each test signs in under its own username so that tests sharing one running program
 * don't collide. Signed-in requests go through the client that SignInAsync returns, while
 * program.Http carries requests whose authorization the test sets or leaves out itself.
 */
using System.Net;
using System.Net.Http.Json;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class AccountTests(ProgramFixture program)
{
    [Fact]
    public async Task SignedInUserReadsOwnAccount()
    {
        // The /me response wraps the account under a user property.
        using var client = await program.SignInAsync("marta");
        var me = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/auth/me"));
        Assert.Equal("marta", me.GetProperty("user").GetProperty("username").GetString());
    }

    [Fact]
    public async Task WrongPasswordAndMissingTokenAreRefused()
    {
        using var client = await program.SignInAsync("jorge");
        // A wrong password is refused even though the account exists from the sign-in above.
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.LoginAsync("jorge", "otra-clave-123")).StatusCode);
        // program.Http sends no token here, so /me answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.GetAsync("/api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task RefreshRotatesTokensAndASecondUseRevokesTheSession()
    {
        // Signing in first gives irene an account; the separate login then yields a refresh token
        // for a session of its own.
        await program.SignInAsync("irene");
        var login = await ProgramFixture.JsonAsync(await program.LoginAsync("irene", ProgramFixture.Password));
        var refreshToken = login.GetProperty("refreshToken").GetString();
        // The first use of the refresh token succeeds and returns a new access token.
        var refreshed = await program.Http.PostAsJsonAsync("/api/v1/auth/refresh", new { refreshToken });
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        var access = (await ProgramFixture.JsonAsync(refreshed)).GetProperty("accessToken").GetString();

        // Presenting the same refresh token again is reported as reuse, and the access token from
        // the first refresh stops working afterwards, so the whole session is revoked.
        var reused = await ProgramFixture.JsonAsync(await program.Http.PostAsJsonAsync("/api/v1/auth/refresh", new { refreshToken }));
        Assert.Equal("refresh_reuse_detected", reused.GetProperty("code").GetString());
        using var me = new HttpRequestMessage(HttpMethod.Get, "/api/v1/auth/me") { Headers = { Authorization = new("Bearer", access) } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.SendAsync(me)).StatusCode);
    }

    [Fact]
    public async Task OtherSessionIsListedAndRevokedAndLogoutEndsTheOwnOne()
    {
        using var client = await program.SignInAsync("julia");
        var other = await ProgramFixture.JsonAsync(await program.LoginAsync("julia", ProgramFixture.Password));
        var sessions = (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/auth/sessions"))).GetProperty("items");
        // The sign-in and the extra login make two sessions; the one not marked current belongs to
        // the login.
        Assert.Equal(2, sessions.GetArrayLength());
        var otherId = sessions.EnumerateArray().Single(session => !session.GetProperty("current").GetBoolean()).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/auth/sessions/{otherId}")).StatusCode);
        // Deleting the same session a second time finds nothing and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v1/auth/sessions/{otherId}")).StatusCode);
        var refresh = await program.Http.PostAsJsonAsync("/api/v1/auth/refresh", new { refreshToken = other.GetProperty("refreshToken").GetString() });
        // The revoked session's refresh token is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, refresh.StatusCode);

        // Closing all other sessions keeps the caller's.
        var julia = program.Host.Users.GetByUsername("julia")!;
        // A third session is created directly through the host's session service to check that
        // closing all other sessions reaches it too.
        var tablet = program.Host.Sessions.CreateDeviceSession(julia.Id, "127.0.0.1", new() { Id = "tablet-julia", Name = "Tablet", Platform = "android", AppVersion = "1.0" });
        // DELETE on the whole collection closes every session except the caller's: the tablet's
        // token no longer validates, and one session remains listed.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v1/auth/sessions")).StatusCode);
        Assert.Null(program.Host.Sessions.ValidateAccessToken(tablet.AccessToken));
        Assert.Equal(1, (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/auth/sessions"))).GetProperty("items").GetArrayLength());

        // Logout ends the caller's own session, so its token then gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/v1/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task ProfilePasswordAvatarAndPreferencesAreSaved()
    {
        using var client = await program.SignInAsync("kike");
        var profile = await client.PutAsJsonAsync("/api/v1/auth/profile", new { username = "kike", firstName = "Enrique", lastName = "Sanz" });
        Assert.Equal("Enrique", (await ProgramFixture.JsonAsync(profile)).GetProperty("user").GetProperty("firstName").GetString());
        // An empty first name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/v1/auth/profile", new { username = "kike", firstName = "", lastName = "Sanz" })).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/auth/password", new { currentPassword = "no-es-esta", newPassword = "Nueva-Clave-2027!" })).StatusCode);
        // A five-letter new password fails the strength rule, with code invalid_password and a
        // message stating the minimum.
        var weak = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/auth/password", new { currentPassword = ProgramFixture.Password, newPassword = "corta" }));
        Assert.Equal("invalid_password", weak.GetProperty("code").GetString());
        Assert.Contains("al menos", weak.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/v1/auth/password", new { currentPassword = ProgramFixture.Password, newPassword = "Nueva-Clave-2027!" })).StatusCode);
        // Logging in with the new password shows that the change was saved.
        Assert.Equal(HttpStatusCode.OK, (await program.LoginAsync("kike", "Nueva-Clave-2027!")).StatusCode);

        // Three arbitrary bytes are not an accepted image and give 400, while ProgramFixture.Png
        // is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync("/api/v1/avatar", new ByteArrayContent([1, 2, 3]))).StatusCode);
        Assert.True((await client.PutAsync("/api/v1/avatar", new ByteArrayContent(ProgramFixture.Png))).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/v1/avatar")).StatusCode);
        Assert.True((await client.DeleteAsync("/api/v1/avatar")).IsSuccessStatusCode);
        // After the avatar is deleted, reading it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/avatar")).StatusCode);

        // Preferences saved with PUT come back unchanged from GET.
        Assert.True((await client.PutAsJsonAsync("/api/v1/preferences", new { playerVolume = 35, playerMuted = true })).IsSuccessStatusCode);
        var preferences = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/preferences"));
        Assert.Equal(35, preferences.GetProperty("playerVolume").GetInt32());
        Assert.True(preferences.GetProperty("playerMuted").GetBoolean());
    }
}
