/*
 * Covers the trash. Deleting a path returns a trashId, and the item then leaves the file listing
 * and appears in /trash. From there it can be restored, purged on its own, or removed when the
 * whole trash is emptied. Each test signs in a new user, so the counts it checks include only its
 * own items.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class TrashTests(ProgramFixture program)
{
    [Fact]
    public async Task DeletedFolderGoesToTrashAndIsRestored()
    {
        using var client = await program.SignInAsync("pablo");
        await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Viejo" });
        var deleted = await ProgramFixture.JsonAsync(await client.DeleteAsync("/api/v1/files?path=Viejo"));
        // ToString rather than GetString, so the id works whether the JSON holds it as a number or
        // as a string.
        var id = deleted.GetProperty("trashId").ToString();
        Assert.Contains("Viejo", await client.GetStringAsync("/api/v1/trash"));
        Assert.DoesNotContain("Viejo", await client.GetStringAsync("/api/v1/files?path="));
        Assert.True((await client.PostAsync($"/api/v1/trash/{id}/restore", null)).IsSuccessStatusCode);
        Assert.Contains("Viejo", await client.GetStringAsync("/api/v1/files?path="));
        // Deleting the root, the empty path, must fail.
        Assert.False((await client.DeleteAsync("/api/v1/files?path=")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task PhotoTrashedInsideARenamedFolderIsRestoredWhereItWas()
    {
        using var client = await program.SignInAsync("ximena");
        var path = await ProgramFixture.UploadAsync(client, "faro.png", ProgramFixture.Png, "Cajon");
        // The photo is trashed first and its folder then renamed from Cajon to Baul. The restore
        // must put it back at Cajon/faro.png, its old place, and not follow the rename.
        var id = (await ProgramFixture.JsonAsync(await client.DeleteAsync($"/api/v1/files?path={path}"))).GetProperty("trashId").ToString();
        (await client.PatchAsJsonAsync("/api/v1/files", new { path = "Cajon", newName = "Baul" })).EnsureSuccessStatusCode();
        Assert.True((await client.PostAsync($"/api/v1/trash/{id}/restore", null)).IsSuccessStatusCode);
        // The photo keeps its catalog row, hash included, rather than being indexed anew.
        var photo = (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/gallery?kind=photos"))).GetProperty("items")[0];
        Assert.Equal("Cajon/faro.png", photo.GetProperty("path").GetString());
        // Hex case may differ between the two hashes, so case is ignored.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(ProgramFixture.Png)), photo.GetProperty("sha256").GetString(), ignoreCase: true);
    }

    [Fact]
    public async Task TrashedItemIsPurgedAndTheTrashEmptied()
    {
        using var client = await program.SignInAsync("olga");
        foreach (var name in new[] { "A", "B", "C" }) await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name });
        var id = (await ProgramFixture.JsonAsync(await client.DeleteAsync("/api/v1/files?path=A"))).GetProperty("trashId").ToString();
        await client.DeleteAsync("/api/v1/files?path=B");
        await client.DeleteAsync("/api/v1/files?path=C");
        // Purging A leaves B and C. Restoring the purged id must then fail, emptying the trash
        // must report the other 2, and the summary must then count 0.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/trash/{id}")).StatusCode);
        Assert.False((await client.PostAsync($"/api/v1/trash/{id}/restore", null)).IsSuccessStatusCode);
        var emptied = await ProgramFixture.JsonAsync(await client.DeleteAsync("/api/v1/trash"));
        Assert.Equal(2, emptied.GetProperty("count").GetInt32());
        Assert.Equal(0, (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/summary"))).GetProperty("trashCount").GetInt32());
    }
}
