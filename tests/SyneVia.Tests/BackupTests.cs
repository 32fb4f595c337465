/*
 * Tests of manual, automatic and restored backups on a running program. BackupTests shares the
 * "program" collection, while the restore and recovery tests each get a ProgramFixture of their
 * own through separate collection definitions, because they dispose the host and start a new one
 * from the same bootstrap file. Each restart first disposes the previous host, since only one host
 * may run on a machine at a time.
 */
using System.Net.Http.Json;
using System.Text;
using SyneVia.Core.Hosting;
using SyneVia.Core.Models;
using SyneVia.Core.Services;
using SyneVia.Launcher;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class BackupTests(ProgramFixture program)
{
    [Fact]
    public async Task ManualBackupVerifiesAndACorruptCopyIsRefusedWithTheServerKeptUp()
    {
        using var client = await program.SignInAsync("quique");
        // Uploading a file first means the zip holds at least one file, which the FileCount check
        // expects.
        await ProgramFixture.UploadAsync(client, "factura.txt", Encoding.UTF8.GetBytes("factura 2026"));
        var zip = await program.Host.Backups.CreateAsync(Path.Combine(program.Root, "Copias"), includeFiles: true);
        var verification = program.Host.Backups.Verify(zip);
        Assert.True(verification.IsValid, string.Join(" ", verification.Errors));
        Assert.True(verification.FileCount >= 1);

        var corrupt = Path.Combine(program.Root, "rota.zip");
        var bytes = await File.ReadAllBytesAsync(zip);
        // Keeping only the first half of the bytes yields a truncated zip that cannot be read.
        await File.WriteAllBytesAsync(corrupt, bytes[..(bytes.Length / 2)]);
        var result = await program.Host.RestoreBackupAsync(corrupt);
        Assert.False(result.Success);
        // The refused restore leaves nothing to recover, and the server still answers health
        // checks and accepts writes afterwards.
        Assert.False(result.RequiresRecovery);
        Assert.Equal("ok", (await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/health"))).GetProperty("status").GetString());
        Assert.True((await client.PostAsJsonAsync("/api/v1/folders", new { path = "", name = "Sigue" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task AutomaticBackupRunsWhenDueAndWaitsForItsInterval()
    {
        // The first start turns daily automatic backups on into its Backups folder, and the
        // background services take the first one at once.
        var settings = program.Host.Settings;
        var destination = Path.Combine(program.Root, "Backups");
        Assert.Equal(destination, settings.AutoBackupDestination);
        // Polls every 100 ms for up to 200 rounds, about 20 seconds, until the first automatic
        // backup has run and the schedule is no longer due.
        for (var i = 0; i < 200 && AutoBackupSchedule.IsDue(settings, DateTimeOffset.UtcNow); i++)
            await Task.Delay(100);
        // Exactly one file in the folder shows that the background backup ran once.
        Assert.Single(Directory.GetFiles(destination));
        Assert.Equal(AutoBackupResult.NotDue, (await program.Host.RunAutoBackupIfDueAsync()).Result);
        // The schedule is due again after 25 hours but not after 23, which brackets the daily
        // interval.
        Assert.False(AutoBackupSchedule.IsDue(settings, DateTimeOffset.UtcNow.AddHours(23)));
        Assert.True(AutoBackupSchedule.IsDue(settings, DateTimeOffset.UtcNow.AddHours(25)));
    }
}

/// <summary>A restore replaces the program's data, so it runs on a program of its own.</summary>
[CollectionDefinition("restore")]
public sealed class RestoreCollection : ICollectionFixture<ProgramFixture>;

[Collection("restore")]
public sealed class RestoreTests(ProgramFixture program)
{
    [Fact]
    public async Task RestoredBackupBringsBackFilesAndAccountsAfterTheRestart()
    {
        using var client = await program.SignInAsync("rosa");
        var path = await ProgramFixture.UploadAsync(client, "receta.txt", Encoding.UTF8.GetBytes("gazpacho"));
        var zip = await program.Host.Backups.CreateAsync(Path.Combine(program.Root, "Copias"), includeFiles: true);
        // Deleting the file and emptying the trash leave it only in the backup.
        await client.DeleteAsync($"/api/v1/files?path={path}");
        await client.DeleteAsync("/api/v1/trash");

        Assert.NotNull(LocalNucleoInfo.Load());
        var result = await program.Host.RestoreBackupAsync(zip);
        Assert.True(result.Success, result.Error);
        // The restore succeeded but takes effect only after a restart.
        Assert.True(program.Host.RestorePendingRestart);
        // The LAN stays down until the restart, so local apps no longer find it.
        Assert.Null(LocalNucleoInfo.Load());
        // Until the restart the write gate holds every write.
        Assert.True(program.Host.WriteGate.IsSealed);
        var rosa = program.Host.Users.GetByUsername("rosa")!;
        // While the gate is sealed, writes through the services throw WriteBlockedException.
        await Assert.ThrowsAsync<WriteBlockedException>(() => program.Host.Files.CreateFolderAsync(rosa.Id, "", "Nueva", null));
        // The old host has to be disposed before a new one can start on the same machine.
        await program.Host.DisposeAsync();

        // Starting again from the same bootstrap file picks up the restored data; await using
        // disposes the new host when the test ends.
        await using var restarted = await Program.StartAsync(["--bootstrap", Path.Combine(program.Root, "bootstrap.json")]);
        await restarted.StartLanIfEnabledAsync();
        var user = restarted.Users.GetByUsername("rosa")!;
        // The file is read through the same relative path that the upload returned.
        Assert.Equal("gazpacho", await File.ReadAllTextAsync(restarted.Files.ResolveReadPath(user.Id, path)));
    }
}

/// <summary>The start that recovers a restore left half done runs on a program of its own.</summary>
[CollectionDefinition("recovery")]
public sealed class RecoveryCollection : ICollectionFixture<ProgramFixture>;

[Collection("recovery")]
public sealed class RestoreRecoveryTests(ProgramFixture program)
{
    [Fact]
    public async Task RestoreWhoseRollbackFailedIsRolledBackByTheNextStart()
    {
        using var client = await program.SignInAsync("tomas");
        var path = await ProgramFixture.UploadAsync(client, "nota.txt", Encoding.UTF8.GetBytes("original"));
        var zip = await program.Host.Backups.CreateAsync(Path.Combine(program.Root, "Copias"), includeFiles: true);
        var target = program.Host.Files.ResolveReadPath(program.Host.Users.GetByUsername("tomas")!.Id, path);
        // Once staged, a folder takes the file's place: the restore can't apply it nor put it back.
        var result = await program.Host.RestoreBackupAsync(zip, new Staged(() => { File.Delete(target); Directory.CreateDirectory(target); }));
        // The restore can neither finish nor roll back, so it reports that recovery is required
        // and leaves its journal on disk.
        Assert.True(result.RequiresRecovery, result.Error);
        var journal = Path.Combine(program.Host.DataDirectory, "restore", "journal.json");
        Assert.True(File.Exists(journal));
        // Removing the folder clears the way for the next start to put the original file back.
        Directory.Delete(target);
        await program.Host.DisposeAsync();

        await using var restarted = await Program.StartAsync(["--bootstrap", Path.Combine(program.Root, "bootstrap.json")]);
        // The next start uses up the journal and restores the original content.
        Assert.False(File.Exists(journal));
        Assert.Equal("original", await File.ReadAllTextAsync(target));
    }

    /// <summary>
    /// Adapts IProgress to a callback so that the test can act from inside the restore.
    /// </summary>
    private sealed class Staged(Action act) : IProgress<ProgressReport>
    {
        public void Report(ProgressReport value) => act();
    }
}
