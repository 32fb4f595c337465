/*
 * Exercises the web front end end-to-end through HTTP against one shared running host. Each test
 * makes its own account with a distinct username, signs in with a cookie-keeping client, and
 * drives the JSON API. It checks both success paths and refusals: file handling and trash, missing
 * sessions and CSRF headers, path escapes, bot grants, admin account requests and password
 * changes. Accounts are created directly on the host's user service, bypassing the API, before the
 * browser logs in.
 */
using System.Net;
using System.Net.Http.Json;
using SyneVia.Core.Models;

namespace SyneVia.Tests;

/// <summary>
/// The xUnit collection attribute hands every test in the "program" collection the same
/// ProgramFixture instance, so state persists between tests and usernames must not repeat.
/// </summary>
[Collection("program")]
public sealed class WebTests(ProgramFixture program)
{
    /// <summary>Creates an account and signs a cookie-holding browser client in through /api/login.</summary>
    private async Task<HttpClient> BrowserAsync(string username, UserRole role = UserRole.User)
    {
        await program.Host.Users.CreateUserAsync(username, username, ProgramFixture.Password, role, null, null, $"{username}@example.test");
        // A fresh CookieContainer per client keeps the session cookie set by login and resends it
        // on later calls, while the fixture's own client stays unauthenticated here.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = program.Http.BaseAddress };
        var login = await client.PostAsJsonAsync("/api/login", new { username, password = ProgramFixture.Password });
        // The csrfToken from the login JSON becomes a default header, so every later request from
        // this client carries it; GetProperty throws if the login reply lacks that field.
        client.DefaultRequestHeaders.Add("X-Iris-CSRF", (await ProgramFixture.JsonAsync(login)).GetProperty("csrfToken").GetString());
        return client;
    }

    [Fact]
    public async Task PageAndItsAssetsAreServed()
    {
        var page = await program.Http.GetStringAsync("/");
        // Each asset must be referenced in the served page and also fetch successfully on its own.
        foreach (var asset in new[] { "/app.css", "/app.js", "/fx.css", "/fx.js", "/sky.js" })
        {
            Assert.Contains(asset, page);
            Assert.True((await program.Http.GetAsync(asset)).IsSuccessStatusCode, asset);
        }
        Assert.Contains("/api/login", await program.Http.GetStringAsync("/app.js"));
        foreach (var icon in new[] { "/favicon.ico", "/favicon-16.png", "/favicon-32.png", "/apple-touch-icon.png", "/iris-logo.png" })
            Assert.True((await program.Http.GetAsync(icon)).IsSuccessStatusCode, icon);
    }

    [Fact]
    public async Task BrowserUploadsDownloadsTrashesAndRestoresAFile()
    {
        using var client = await BrowserAsync("vera");
        Assert.Contains("\"username\":\"vera\"", await client.GetStringAsync("/api/me"));
        Assert.True((await client.PostAsJsonAsync("/api/folder", new { path = "", name = "Notas" })).IsSuccessStatusCode);
        // The u8 literal yields the UTF-8 bytes, compared byte-for-byte with the download below.
        var data = "hola desde el navegador"u8.ToArray();
        // The form part is named "file" and carries the file name; the upload's path query picks
        // the target folder.
        var form = new MultipartFormDataContent { { new ByteArrayContent(data), "file", "nota.txt" } };
        Assert.True((await client.PostAsync("/api/upload?path=Notas", form)).IsSuccessStatusCode);
        Assert.Contains("Notas/nota.txt", await client.GetStringAsync("/api/files?path=Notas"));
        Assert.Equal(data, await client.GetByteArrayAsync("/api/download?path=Notas/nota.txt"));

        // The id returned by trashing is the handle that restore needs further down.
        var trashed = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/trash", new { path = "Notas/nota.txt" }));
        Assert.DoesNotContain("nota.txt", await client.GetStringAsync("/api/files?path=Notas"));
        Assert.Contains("nota.txt", await client.GetStringAsync("/api/trash"));
        Assert.True((await client.PostAsJsonAsync("/api/trash/restore", new { id = trashed.GetProperty("id").GetGuid() })).IsSuccessStatusCode);
        Assert.Contains("nota.txt", await client.GetStringAsync("/api/files?path=Notas"));

        // After logout the same cookie no longer authenticates, so /api/me must answer 401.
        Assert.True((await client.PostAsync("/api/logout", null)).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task BrowserApiRefusesStrangersAndEscapes()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.GetAsync("/api/files?path=")).StatusCode);
        using var client = await BrowserAsync("walter");
        // A wrong password for an existing account is refused, sent from the cookie-less fixture
        // client.
        var wrong = await program.Http.PostAsJsonAsync("/api/login", new { username = "walter", password = "otra-clave-mala" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // Without the CSRF header a change is refused even with the cookie.
        client.DefaultRequestHeaders.Remove("X-Iris-CSRF");
        // The refusal is 401, not 403, even though the session cookie is still valid.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/folder", new { path = "", name = "X" })).StatusCode);
        // Traversal with ".." in a listing or download path is answered with 403.
        foreach (var url in new[] { "/api/files?path=../..", "/api/download?path=../../bootstrap.json" })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task IrisBotWebRoutesFollowTheGrant()
    {
        using var client = await BrowserAsync("xenia");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/iris-bot/estado")).StatusCode);
        var xenia = program.Host.Users.GetByUsername("xenia")!;
        // Access alone lets the status route answer, but canControl stays false and the start
        // route is still refused.
        await program.Host.IrisBot.SetAccessAsync(Guid.Empty, xenia.Id, true);
        var status = await ProgramFixture.JsonAsync(await client.GetAsync("/api/iris-bot/estado"));
        Assert.False(status.GetProperty("canControl").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/iris-bot/iniciar", null)).StatusCode);

        // Granting IrisBotServices.Everything makes the stop route succeed and the log route
        // return entries with a "posicion" field.
        await program.Host.IrisBot.SetServicesAsync(Guid.Empty, xenia.Id, SyneVia.Core.Services.IrisBot.IrisBotServices.Everything);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/iris-bot/detener", null)).StatusCode);
        Assert.Contains("\"posicion\":", await client.GetStringAsync("/api/iris-bot/registro?desde=0"));
    }

    [Fact]
    public async Task AdminsAccountRequestIsApprovedInTheBackgroundAndListed()
    {
        using var user = await BrowserAsync("yolanda");
        var request = new { username = "bea", displayName = "Bea", password = ProgramFixture.Password, role = "user", quotaBytes = 1L << 30 };
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/api/user-requests", request)).StatusCode);
        using var admin = await BrowserAsync("alba", UserRole.Admin);
        // A `with` expression copies the anonymous request with only role changed; that role is
        // refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/user-requests", request with { role = "owner" })).StatusCode);
        // 202 means the request is handled in the background, hence the polling below.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsJsonAsync("/api/user-requests", request)).StatusCode);

        var status = "";
        // Polls up to 40 times, reading the first listed request. The delay sits in the increment,
        // so it also follows the final poll: not approved, wait, approved, wait, exit. The bound
        // gives about ten seconds in total.
        for (var i = 0; i < 40 && status != "approved"; i++, await Task.Delay(250))
            status = (await ProgramFixture.JsonAsync(await admin.GetAsync("/api/user-requests"))).GetProperty("requests")[0].GetProperty("status").GetString();
        Assert.Equal("approved", status);
        Assert.Contains("\"bea\"", await admin.GetStringAsync("/api/users"));
        // A client with no cookies proves the new account can log in with the requested password.
        using var bea = new HttpClient { BaseAddress = program.Http.BaseAddress };
        Assert.True((await bea.PostAsJsonAsync("/api/login", new { username = "bea", password = ProgramFixture.Password })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task BrowserRenamesMovesDescribesAndEmptiesTheTrash()
    {
        using var client = await BrowserAsync("carmen");
        await client.PostAsJsonAsync("/api/folder", new { path = "", name = "Viajes" });
        var form = new MultipartFormDataContent { { new ByteArrayContent("ruta"u8.ToArray()), "file", "plan.txt" } };
        await client.PostAsync("/api/upload?path=Viajes", form);
        Assert.True((await client.PostAsJsonAsync("/api/rename", new { path = "Viajes/plan.txt", newName = "ruta.txt" })).IsSuccessStatusCode);
        await client.PostAsJsonAsync("/api/folder", new { path = "", name = "Hecho" });
        Assert.True((await client.PostAsJsonAsync("/api/move", new { path = "Viajes/ruta.txt", destination = "Hecho" })).IsSuccessStatusCode);
        Assert.Contains("ruta.txt", await client.GetStringAsync("/api/details?path=Hecho/ruta.txt"));
        // The login made by BrowserAsync is expected to show up in the activity feed as
        // "lan.login".
        Assert.Contains("lan.login", await client.GetStringAsync("/api/activity"));
        // No avatar was ever uploaded, so 404 is expected.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/avatar")).StatusCode);

        var first = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/trash", new { path = "Hecho/ruta.txt" }));
        await client.PostAsJsonAsync("/api/trash", new { path = "Viajes" });
        // Trashing a file and a whole folder gives two entries; purging one by id leaves one for
        // the empty call to report.
        Assert.Equal(2, (await ProgramFixture.JsonAsync(await client.GetAsync("/api/summary"))).GetProperty("trashCount").GetInt32());
        Assert.True((await client.PostAsJsonAsync("/api/trash/purge", new { id = first.GetProperty("id").GetGuid() })).IsSuccessStatusCode);
        Assert.Equal(1, (await ProgramFixture.JsonAsync(await client.PostAsync("/api/trash/empty", null))).GetProperty("count").GetInt32());

        // A changed password signs the browser out.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/password", new { currentPassword = "mala-clave-123", newPassword = "Nueva-Clave-Web-2027!" })).StatusCode);
        // Just before this, a wrong current password was rejected with 400. With the correct one
        // the reply sets reauthenticate and the old session stops working.
        var changed = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/password", new { currentPassword = ProgramFixture.Password, newPassword = "Nueva-Clave-Web-2027!" }));
        Assert.True(changed.GetProperty("reauthenticate").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/me")).StatusCode);
    }
}
