/*
 * Tests guest links. A signed-in user creates a link for an uploaded file, and the shared client,
 * which has no sign-in, opens /s/{token} as a guest. The tests cover the download counter,
 * revoking a link, a password-protected link, the upper bound on hours, and expiry forced by
 * editing the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class GuestLinkTests(ProgramFixture program)
{
    /// <summary>
    /// The token is the part of the link's url that follows "/s/".
    /// </summary>
    private static string Token(System.Text.Json.JsonElement link) => link.GetProperty("url").GetString()!.Split("/s/")[1];

    [Fact]
    public async Task GuestDownloadsALinkedFileUntilItIsRevoked()
    {
        using var client = await program.SignInAsync("carla");
        var path = await ProgramFixture.UploadAsync(client, "menu.txt", Encoding.UTF8.GetBytes("paella"));
        var link = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/links", new { path, hours = 2 }));
        var token = Token(link);

        Assert.Contains("menu.txt", await program.Http.GetStringAsync($"/s/{token}"));
        Assert.Equal("paella", await program.Http.GetStringAsync($"/s/{token}/download"));
        // The single guest download above shows as a count of 1 in the owner's link list.
        Assert.Contains("\"downloads\":1", await client.GetStringAsync("/api/v1/links"));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/links/{link.GetProperty("id")}")).StatusCode);
        // Once the link is revoked, the same token answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await program.Http.GetAsync($"/s/{token}")).StatusCode);
    }

    [Fact]
    public async Task PasswordLinkNeedsTheRightPasswordAndHoursAreBounded()
    {
        using var client = await program.SignInAsync("dario");
        var path = await ProgramFixture.UploadAsync(client, "clave.txt", Encoding.UTF8.GetBytes("secreto"));
        // hours = 721 is refused with 400. The link created next omits hours entirely.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/links", new { path, hours = 721 })).StatusCode);
        var token = Token(await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/links", new { path, password = "abre-sesamo" })));

        // Redirects are turned off here, because the shared client would follow the 302 and hide
        // it.
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = program.Http.BaseAddress };
        // A password link does not serve the download directly; it redirects instead.
        Assert.Equal(HttpStatusCode.Redirect, (await noRedirect.GetAsync($"/s/{token}/download")).StatusCode);
        // The password is posted as a form field to the link page.
        var wrong = await program.Http.PostAsync($"/s/{token}", new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "otra" }));
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        var right = await program.Http.PostAsync($"/s/{token}", new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "abre-sesamo" }));
        // The right password returns the file's content in the response itself.
        Assert.Equal("secreto", await right.Content.ReadAsStringAsync());

        // Once its time is up the link is gone.
        using (var connection = program.Host.Database.Open())
        using (var command = connection.CreateCommand())
        {
            // Moves this link's expiry one minute into the past. A result of 1 confirms that the
            // token matched one row.
            command.CommandText = "UPDATE guest_links SET expires_at = $past WHERE token = $token";
            command.Parameters.AddWithValue("$past", DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"));
            command.Parameters.AddWithValue("$token", token);
            Assert.Equal(1, command.ExecuteNonQuery());
        }
        Assert.Equal(HttpStatusCode.NotFound, (await program.Http.GetAsync($"/s/{token}")).StatusCode);
    }
}
