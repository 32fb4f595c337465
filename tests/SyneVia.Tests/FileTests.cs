using System.Net;
using System.Net.Http.Json;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class FileTests(ProgramFixture program)
{
    [Fact]
    public async Task CreatedFolderIsListedAndPathEscapeIsRefused()
    {
        using var client = await program.SignInAsync("lucia");
        var created = await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Fotos" });
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        var list = await client.GetStringAsync("/api/v1/files?path=");
        Assert.Contains("Fotos", list);
        var escape = await client.PostAsJsonAsync("/api/v1/folders", new { path = "../..", name = "x" });
        Assert.False(escape.IsSuccessStatusCode);
    }
}
