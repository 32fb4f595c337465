/*
 * Drives the resumable upload API. A POST creates a session and returns an uploadId, PATCH
 * requests send byte ranges marked with Content-Range, a GET reports progress, and POST
 * .../complete finishes the upload, optionally checking a SHA-256. The tests cover a part that
 * skips bytes, completing too early, a wrong hash, cancellation, the per-user limit on parallel
 * transfers, and the status filter.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class UploadTests(ProgramFixture program)
{
    /// <summary>
    /// Builds a part with bytes start to end inclusive: the slice ends at end + 1 because C# ranges
    /// exclude their upper bound, and Content-Range carries the total size. For example, Part(data,
    /// 0, 9) on the 32-byte text below sends 10 bytes as bytes 0-9/32.
    /// </summary>
    private static HttpContent Part(byte[] data, int start, int end)
    {
        var content = new ByteArrayContent(data[start..(end + 1)]);
        content.Headers.ContentRange = new(start, end, data.Length);
        return content;
    }

    [Fact]
    public async Task FileSentInPartsIsWrittenUnderTheStorageRoot()
    {
        using var client = await program.SignInAsync("mateo");
        var data = Encoding.UTF8.GetBytes("hola desde una subida reanudable");
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var created = await client.PostAsJsonAsync("/api/v1/uploads", new { fileName = "reanudable.txt", size = data.Length, sha256 = sha, targetPath = "", conflictPolicy = "fail", contentType = "text/plain" });
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        var id = (await ProgramFixture.JsonAsync(created)).GetProperty("uploadId").GetString();

        // A part that skips bytes is refused with the offset already received.
        var gap = await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 10, data.Length - 1));
        // Nothing has been received yet, so a part starting at 10 conflicts (409). The part for
        // bytes 0 to 9 is then accepted with 202.
        Assert.Equal(HttpStatusCode.Conflict, gap.StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 0, 9))).StatusCode);
        // Completing before every byte is there is refused.
        Assert.False((await client.PostAsJsonAsync($"/api/v1/uploads/{id}/complete", new { sha256 = sha })).IsSuccessStatusCode);
        // Bytes 10 to 31 follow on at offset 10 and bring the upload to all 32 bytes.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 10, data.Length - 1))).StatusCode);
        Assert.Contains("\"receivedBytes\":" + data.Length, await client.GetStringAsync($"/api/v1/uploads/{id}"));
        var done = await client.PostAsJsonAsync($"/api/v1/uploads/{id}/complete", new { sha256 = sha });
        Assert.True(done.StatusCode == HttpStatusCode.Created, await done.Content.ReadAsStringAsync());
        var written = Directory.GetFiles(program.Host.Settings.StorageRoot, "reanudable.txt", SearchOption.AllDirectories);
        // Exactly one reanudable.txt may exist under the storage root, and it must hold the bytes
        // that were sent.
        Assert.Equal(data, await File.ReadAllBytesAsync(Assert.Single(written)));
    }

    [Fact]
    public async Task CancelledUploadAndWrongHashAreRefused()
    {
        using var client = await program.SignInAsync("nacho");
        var data = Encoding.UTF8.GetBytes("contenido");
        // The declared hash does not match the data, so the full upload must be refused at
        // completion with 422.
        var create = () => client.PostAsJsonAsync("/api/v1/uploads", new { fileName = "a.txt", size = data.Length, sha256 = new string('0', 64), targetPath = "", conflictPolicy = "fail", contentType = "text/plain" });
        var id = (await ProgramFixture.JsonAsync(await create())).GetProperty("uploadId").GetString();
        await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 0, data.Length - 1));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsync($"/api/v1/uploads/{id}/complete", null)).StatusCode);

        var other = (await ProgramFixture.JsonAsync(await create())).GetProperty("uploadId").GetString();
        // The second session is cancelled with DELETE (204), and a part sent to it afterwards must
        // fail.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/uploads/{other}")).StatusCode);
        Assert.False((await client.PatchAsync($"/api/v1/uploads/{other}", Part(data, 0, data.Length - 1))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task PartsBeyondTheUsersParallelTransferLimitAreRefused()
    {
        using var client = await program.SignInAsync("pau");
        var pau = program.Host.Users.GetByUsername("pau")!;
        // Limits pau to one parallel transfer. TryAcquire in the using holds that one slot, so the
        // PATCH finds none free and gets 429, with maxParallel 1 in the details.
        program.Host.TransferLimits.SetLimit(null, pau.Id, "pau", 1);
        var data = Encoding.UTF8.GetBytes("limitado");
        var created = await client.PostAsJsonAsync("/api/v1/uploads", new { fileName = "l.txt", size = data.Length, conflictPolicy = "fail" });
        var id = (await ProgramFixture.JsonAsync(created)).GetProperty("uploadId").GetString();
        using (program.Host.TransferLimits.TryAcquire(pau.Id))
        {
            var refused = await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 0, data.Length - 1));
            Assert.Equal(HttpStatusCode.TooManyRequests, refused.StatusCode);
            Assert.Equal(1, (await ProgramFixture.JsonAsync(refused)).GetProperty("details").GetProperty("maxParallel").GetInt32());
        }
        // The slot is released when the using ends, and the same part is then accepted.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PatchAsync($"/api/v1/uploads/{id}", Part(data, 0, data.Length - 1))).StatusCode);
        Assert.Contains(id!, await client.GetStringAsync("/api/v1/uploads?status=active"));
        // The status filter is case-sensitive: active is accepted and Active gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/uploads?status=Active")).StatusCode);
    }
}
