/*
 * Tests the file API for a signed-in user against the shared program. It covers creating and
 * listing folders, refusing a path that climbs above the user's root, and rename, copy and move
 * with name conflicts. It also covers idempotency keys on folder creation, photo details,
 * thumbnails, favorites and the gallery, and duplicate detection in cleanup. Each test signs in
 * under a different username. Paths are relative to that user's root, and "" means the root
 * itself.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class FileTests(ProgramFixture program)
{
    [Fact]
    public async Task CreatedFolderIsListedAndPathEscapeIsRefused()
    {
        using var client = await program.SignInAsync("lucia");
        // An empty path means the root, and a created folder answers 201.
        var created = await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Fotos" });
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        var list = await client.GetStringAsync("/api/v1/files?path=");
        Assert.Contains("Fotos", list);
        // "../.." would climb above the user's root. Any non-success status passes here.
        var escape = await client.PostAsJsonAsync("/api/v1/folders", new { path = "../..", name = "x" });
        Assert.False(escape.IsSuccessStatusCode);
    }

    /// <summary>
    /// Reads item.path from a rename or move response.
    /// </summary>
    private static string PathOf(System.Text.Json.JsonElement response) => response.GetProperty("item").GetProperty("path").GetString()!;

    [Fact]
    public async Task RenameCopyAndMoveKeepNamesApart()
    {
        using var client = await program.SignInAsync("lola");
        await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Archivo" });
        // The rename result below shows that this upload lands in Trabajo. The returned path is
        // reused for the rename.
        var path = await ProgramFixture.UploadAsync(client, "borrador.txt", Encoding.UTF8.GetBytes("texto"), "Trabajo");
        var renamed = await client.PatchAsJsonAsync("/api/v1/files", new { path, newName = "final.txt" });
        // A rename keeps the folder and changes only the last path segment.
        Assert.Equal("Trabajo/final.txt", PathOf(await ProgramFixture.JsonAsync(renamed)));

        // A copy leaves the source in place, so Trabajo/final.txt still exists for the move below.
        var copy = await client.PostAsJsonAsync("/api/v1/files/copy", new { path = "Trabajo/final.txt", destination = "Archivo" });
        Assert.Equal(HttpStatusCode.Created, copy.StatusCode);
        // The same name in the destination is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/v1/files/move", new { path = "Trabajo/final.txt", destination = "Archivo" })).StatusCode);
        // Renaming the copy frees the name final.txt in Archivo, which lets the move succeed.
        await client.PatchAsJsonAsync("/api/v1/files", new { path = "Archivo/final.txt", newName = "copia.txt" });
        var moved = await client.PostAsJsonAsync("/api/v1/files/move", new { path = "Trabajo/final.txt", destination = "Archivo" });
        Assert.Equal("Archivo/final.txt", PathOf(await ProgramFixture.JsonAsync(moved)));
        // The moved file keeps its content.
        Assert.Equal("texto", await client.GetStringAsync("/api/v1/files/content?path=Archivo/final.txt"));
        var list = await client.GetStringAsync("/api/v1/files?path=Archivo");
        Assert.Contains("copia.txt", list);
        // After the move, the source folder no longer lists the file.
        Assert.DoesNotContain("final.txt", await client.GetStringAsync("/api/v1/files?path=Trabajo"));

        // A repeated request with the same idempotency key is answered once.
        using var first = new HttpRequestMessage(HttpMethod.Post, "/api/v1/folders") { Content = JsonContent.Create(new { path = "", name = "Una" }), Headers = { { "Idempotency-Key", "clave-1" } } };
        using var again = new HttpRequestMessage(HttpMethod.Post, "/api/v1/folders") { Content = JsonContent.Create(new { path = "", name = "Una" }), Headers = { { "Idempotency-Key", "clave-1" } } };
        Assert.Equal(HttpStatusCode.Created, (await client.SendAsync(first)).StatusCode);
        // The second request has the same key and the same body, and it also answers 201.
        Assert.Equal(HttpStatusCode.Created, (await client.SendAsync(again)).StatusCode);
        using var changed = new HttpRequestMessage(HttpMethod.Post, "/api/v1/folders") { Content = JsonContent.Create(new { path = "", name = "Otra" }), Headers = { { "Idempotency-Key", "clave-1" } } };
        // Reusing the key with a different body (name Otra) answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.SendAsync(changed)).StatusCode);
    }

    [Fact]
    public async Task PhotoHasDetailsThumbnailAndGoesToFavoritesAndGallery()
    {
        using var client = await program.SignInAsync("manu");
        var path = await ProgramFixture.UploadAsync(client, "playa.png", ProgramFixture.Png);
        var details = await ProgramFixture.JsonAsync(await client.GetAsync($"/api/v1/files/details?path={path}"));
        // The details record a file uploaded through the fixture as coming from android.
        Assert.Equal("android", details.GetProperty("origin").GetProperty("source").GetString());
        var thumbnail = await client.GetAsync($"/api/v1/files/thumbnail?path={path}");
        Assert.Equal("image/png", thumbnail.Content.Headers.ContentType?.MediaType);

        Assert.True((await client.PostAsJsonAsync("/api/v1/favorites", new { path, favorite = true })).IsSuccessStatusCode);
        Assert.Contains("playa.png", await client.GetStringAsync("/api/v1/favorites"));
        Assert.Contains("playa.png", await client.GetStringAsync("/api/v1/gallery?kind=photos"));
        // A limit of 500 is refused with 400, so the gallery's allowed limit is below that.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/gallery?limit=500")).StatusCode);
    }

    [Fact]
    public async Task DuplicatesShowInCleanupAndUploadsInSummaryAndActivity()
    {
        using var client = await program.SignInAsync("nico");
        // The same bytes are uploaded twice under two names.
        var data = Encoding.UTF8.GetBytes("mismo contenido");
        await ProgramFixture.UploadAsync(client, "uno.txt", data);
        await ProgramFixture.UploadAsync(client, "dos.txt", data);
        var cleanup = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/cleanup"));
        // "mismo contenido" is 15 bytes in UTF-8. Cleanup should report one copy, 15 bytes, as
        // reclaimable, while the summary counts both copies, 30 bytes. This relies on nico having
        // no other files.
        Assert.Equal(data.Length, cleanup.GetProperty("reclaimableBytes").GetInt64());
        var summary = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/summary"));
        Assert.Equal(2 * data.Length, summary.GetProperty("usedBytes").GetInt64());
        Assert.Contains("upload.complete", await client.GetStringAsync("/api/v1/activity"));
    }
}
