/*
 * Checks sharing between users over the API. An owner uploads and shares a file or a folder with
 * another user by username, and the recipient reads listings, content and thumbnails through
 * routes keyed by the share id. Access ends when the owner revokes the share, and a third user
 * gets 404 for it rather than a refusal.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class ShareTests(ProgramFixture program)
{
    [Fact]
    public async Task SharedFileIsSeenByTheRecipientUntilRevoked()
    {
        using var owner = await program.SignInAsync("ana");
        using var recipient = await program.SignInAsync("bruno");
        var path = await ProgramFixture.UploadAsync(owner, "plan.txt", Encoding.UTF8.GetBytes("el plan"));
        // The list of users to share with must already show bruno, who exists because he signed in
        // above.
        Assert.Contains("bruno", await owner.GetStringAsync("/api/v1/shares/users"));

        // Sharing with a username that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsJsonAsync("/api/v1/shares", new { path, username = "nadie" })).StatusCode);
        var created = await owner.PostAsJsonAsync("/api/v1/shares", new { path, username = "bruno" });
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        var id = (await ProgramFixture.JsonAsync(created)).GetProperty("id").GetString();

        // The recipient finds the share under incoming, and the content route returns the shared
        // file's bytes.
        var incoming = (await ProgramFixture.JsonAsync(await recipient.GetAsync("/api/v1/shares"))).GetProperty("incoming");
        Assert.Equal(id, incoming[0].GetProperty("id").GetString());
        Assert.Contains("plan.txt", await recipient.GetStringAsync($"/api/v1/shares/{id}/files"));
        Assert.Equal("el plan", await recipient.GetStringAsync($"/api/v1/shares/{id}/content"));
        // Only its owner and recipient can see or revoke it; for anyone else it does not exist.
        using var stranger = await program.SignInAsync("ciro");
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync($"/api/v1/shares/{id}/files")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.DeleteAsync($"/api/v1/shares/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"/api/v1/shares/{id}")).StatusCode);
        // Once the owner has deleted the share, the recipient gets 404 as well.
        Assert.Equal(HttpStatusCode.NotFound, (await recipient.GetAsync($"/api/v1/shares/{id}/files")).StatusCode);
    }

    [Fact]
    public async Task SharedFolderShowsItsPhotosThumbnailToTheRecipient()
    {
        using var owner = await program.SignInAsync("dani");
        using var recipient = await program.SignInAsync("eva");
        await ProgramFixture.UploadAsync(owner, "foto.png", ProgramFixture.Png, "Album");
        // The folder is shared by its path under the owner's root, so inside the share the photo
        // is addressed as foto.png and not as Album/foto.png.
        var share = await ProgramFixture.JsonAsync(await owner.PostAsJsonAsync("/api/v1/shares", new { path = "Album", username = "eva" }));
        var id = share.GetProperty("id").GetString();
        Assert.Contains("foto.png", await recipient.GetStringAsync($"/api/v1/shares/{id}/files"));
        var thumbnail = await recipient.GetAsync($"/api/v1/shares/{id}/thumbnail?path=foto.png");
        Assert.Equal("image/png", thumbnail.Content.Headers.ContentType?.MediaType);
        // Paths can't leave the shared folder.
        Assert.False((await recipient.GetAsync($"/api/v1/shares/{id}/files?path=../..")).IsSuccessStatusCode);
    }
}
