/*
 * Tests that the app download routes serve files placed under the test binaries' folder: an
 * android folder holding an APK and a releases.json manifest, and an instaladores folder holding a
 * Windows installer. Each test creates its folder and writes the files. It then queries the info
 * and download routes through the shared program's HTTP client. A finally block deletes the
 * folder, so later tests start without it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyneVia.Tests;

/// <summary>App downloads served from the folders next to the program's binaries.</summary>
[Collection("program")]
public sealed class DownloadTests(ProgramFixture program)
{
    [Fact]
    public async Task AndroidAppIsOfferedOnlyWithAValidManifestAndItsApk()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "android");
        Directory.CreateDirectory(folder);
        try
        {
            // The folder exists but is still empty, so the download route must answer 404 rather
            // than serve anything.
            Assert.Equal(HttpStatusCode.NotFound, (await program.Http.GetAsync("/descargar/android")).StatusCode);
            var apk = Encoding.UTF8.GetBytes("paquete de la app");
            await File.WriteAllBytesAsync(Path.Combine(folder, "SyneVia-Android.apk"), apk);
            await File.WriteAllTextAsync(Path.Combine(folder, "releases.json"), """{"releases":[{"versionCode":3,"versionName":"1.3.0","priority":"Fix"}]}""");
            // A priority outside the three lowercase values invalidates the manifest.
            Assert.Contains("\"available\":false", await program.Http.GetStringAsync("/descargar/android/info"));

            // This manifest has two valid releases. The assertions below expect the one with the
            // higher versionCode, 4, to be reported as latest, even though it is listed second.
            await File.WriteAllTextAsync(Path.Combine(folder, "releases.json"), """{"releases":[{"versionCode":3,"versionName":"1.3.0","priority":"fix"},{"versionCode":4,"versionName":"1.4.0","priority":"optional"}]}""");
            Assert.Contains("\"version\":\"1.4.0\"", await program.Http.GetStringAsync("/descargar/android/info"));
            var manifest = await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/app/android"));
            Assert.Equal(4, manifest.GetProperty("latest").GetProperty("versionCode").GetInt32());
            // releases.json carries no hash, so this value must be the lowercase hex SHA-256 of
            // the APK bytes written above.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(apk)).ToLowerInvariant(), manifest.GetProperty("apk").GetProperty("sha256").GetString());
            Assert.Equal(apk, await program.Http.GetByteArrayAsync("/api/v1/app/android/apk"));
            var download = await program.Http.GetAsync("/descargar/android");
            // The offered file name is built from the latest versionName, not from the name of the
            // file on disk.
            Assert.Equal("SyneVia-1.4.0.apk", download.Content.Headers.ContentDisposition?.FileName);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task WindowsInstallerIsServedWhenTheCoreCarriesIt()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "instaladores");
        Directory.CreateDirectory(folder);
        try
        {
            var installer = Encoding.UTF8.GetBytes("instalador para PC");
            await File.WriteAllBytesAsync(Path.Combine(folder, "SYNEVIA-para-PC.exe"), installer);
            // Only the .exe is written, and that alone is enough for the info route to report kind
            // installer.
            Assert.Contains("\"kind\":\"installer\"", await program.Http.GetStringAsync("/descargar/windows/info"));
            Assert.Equal(installer, await program.Http.GetByteArrayAsync("/descargar/windows"));
        }
        finally { Directory.Delete(folder, true); }
    }
}
