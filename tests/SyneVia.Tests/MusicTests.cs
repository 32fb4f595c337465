/*
 * Tests the music library. A WAV file tagged with TagLib is uploaded, and the library reports its
 * title, artist and duration. Likes, plays and a playlist are then added, renamed and deleted, and
 * the library reports each change back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class MusicTests(ProgramFixture program)
{
    /// <summary>One second of 8 kHz mono silence as a WAV file, tagged with TagLib.</summary>
    private static byte[] TaggedWav(string title, string artist)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size is 36 header bytes after these first 8, plus 16000 data bytes.
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + 16000);
            // The fmt chunk is 16 bytes, with format 1 (PCM) and 1 channel.
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // 8000 Hz sample rate, and a byte rate of 16000 = 8000 samples × 2 bytes. 16000 data
            // bytes therefore last exactly 1000 ms, the duration asserted below.
            writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(16000); writer.Write(new byte[16000]);
        }
        // TagLib saves the tags into the file on disk, so the bytes read afterwards include them.
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Title = title;
            file.Tag.Performers = [artist];
            file.Save();
        }
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    [Fact]
    public async Task LibraryReadsTagsAndKeepsLikesPlaysAndPlaylists()
    {
        using var client = await program.SignInAsync("elena");
        var path = await ProgramFixture.UploadAsync(client, "pista.wav", TaggedWav("Aire", "Los Vientos"));

        // tracks[0] is this upload, because elena has no other tracks.
        var track = (await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/music"))).GetProperty("tracks")[0];
        Assert.Equal("Aire", track.GetProperty("title").GetString());
        Assert.Equal("Los Vientos", track.GetProperty("artist").GetString());
        Assert.Equal(1000, track.GetProperty("durationMs").GetInt64());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/v1/music/likes", new { path })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/v1/music/plays", new { path })).StatusCode);
        var created = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync("/api/v1/music/playlists", new { name = "Tarde" }));
        var id = created.GetProperty("id").GetString();
        var added = await ProgramFixture.JsonAsync(await client.PostAsJsonAsync($"/api/v1/music/playlists/{id}/tracks", new { paths = new[] { path } }));
        // Adding tracks must change the playlist's updatedAt.
        Assert.NotEqual(created.GetProperty("updatedAt").GetString(), added.GetProperty("updatedAt").GetString());
        var renamed = await ProgramFixture.JsonAsync(await client.PutAsJsonAsync($"/api/v1/music/playlists/{id}", new { name = "Noche" }));

        var library = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/music"));
        Assert.True(library.GetProperty("tracks")[0].GetProperty("liked").GetBoolean());
        // The played track comes first in recent.
        Assert.Equal(path, library.GetProperty("recent")[0].GetString());
        var playlist = library.GetProperty("playlists")[0];
        Assert.Equal("Noche", playlist.GetProperty("name").GetString());
        Assert.Equal(path, playlist.GetProperty("paths")[0].GetString());
        // The library reports the same updatedAt that the rename returned.
        Assert.Equal(renamed.GetProperty("updatedAt").GetString(), playlist.GetProperty("updatedAt").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/v1/music/playlists/{id}")).StatusCode);
        // Deleting the playlist a second time answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v1/music/playlists/{id}")).StatusCode);
    }
}
