/*
 * Exercises the host's maintenance jobs on the shared program: storage migration, configuration
 * reload, cleaning of the server name in the pairing code, certificate renewal when the LAN
 * restarts, and the choice of wake-on-LAN target. Tests that change the live server name put the
 * old value back in a finally block, so later tests in the collection still see the original.
 * Tests that need a session sign in a user name of their own, so their uploads don't meet in the
 * shared storage.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using SyneVia.Core.Platform;
using SyneVia.Core.Services.Lan;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class ServerJobTests(ProgramFixture program)
{
    [Fact]
    public async Task StorageMigratesToAnEmptyFolderOnlyAndFilesStayReachable()
    {
        using var client = await program.SignInAsync("berta");
        var path = await ProgramFixture.UploadAsync(client, "mudanza.txt", Encoding.UTF8.GetBytes("cajas"));
        var source = program.Host.Paths.StorageRoot;
        var occupied = Directory.CreateDirectory(Path.Combine(program.Root, "Ocupada")).FullName;
        File.WriteAllText(Path.Combine(occupied, "otro.txt"), "x");
        // Two destinations must be refused: a folder inside the current storage root and a folder
        // that already holds a file. After each refusal the storage root must be unchanged.
        foreach (var refused in new[] { Path.Combine(source, "Dentro"), occupied })
        {
            Assert.False((await program.Host.Migration.MigrateAsync(source, refused)).Success);
            Assert.Equal(source, program.Host.Paths.StorageRoot);
        }

        var destination = Path.Combine(program.Root, "Almacen2");
        var result = await program.Host.Migration.MigrateAsync(source, destination);
        Assert.True(result.Success, result.Error);
        Assert.True(result.FilesCopied >= 1);
        // The root is checked only after ReloadConfiguration, so the test expects the migration to
        // record the new root where a reload picks it up.
        program.Host.ReloadConfiguration();
        Assert.Equal(destination, program.Host.Paths.StorageRoot);
        // The source still holds its users folder, so the files are copied and not moved. The file
        // uploaded before the migration must still be readable through the API under the same
        // relative path.
        Assert.True(Directory.Exists(Path.Combine(source, "users")));
        Assert.Equal("cajas", await client.GetStringAsync($"/api/v1/files/content?path={path}"));
    }

    [Fact]
    public async Task ReloadPicksUpSettingsChangedInTheDatabase()
    {
        var before = program.Host.Settings.ServerName;
        using (var connection = program.Host.Database.Open())
        using (var command = connection.CreateCommand())
        {
            // Writes straight into the settings table with an upsert and not through the Settings
            // object, so the new name has to reach /server/info through ReloadConfiguration.
            command.CommandText = "INSERT INTO settings(key, value) VALUES ('lan.name', 'Casa Vera') ON CONFLICT(key) DO UPDATE SET value = excluded.value";
            command.ExecuteNonQuery();
        }
        try
        {
            program.Host.ReloadConfiguration();
            var info = await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/server/info"));
            Assert.Equal("Casa Vera", info.GetProperty("name").GetString());
        }
        finally { program.Host.Settings.ServerName = before; }
    }

    [Fact]
    public async Task PairingCodeCarriesTheServedIdentityAndTheCleanedName()
    {
        var before = program.Host.Settings.ServerName;
        // The name has leading and trailing spaces, a tab and a run of spaces. The n parameter of
        // the pairing code must trim them and turn each run of whitespace into one space, which
        // gives "Casa de Vera".
        program.Host.Settings.ServerName = "  Casa\tde   Vera ";
        try
        {
            var info = await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/server/info"));
            var code = program.Host.Lan.PairingCode!;
            Assert.StartsWith("iris://pair?v=1&", code);
            // The code is parsed as a URI. Its u, s and f values must match the LAN's HTTPS URL
            // and the server id and TLS fingerprint that /server/info publishes.
            var query = HttpUtility.ParseQueryString(new Uri(code).Query);
            Assert.Equal(program.Host.Lan.HttpsUrl, query["u"]);
            Assert.Equal(info.GetProperty("serverId").GetString(), query["s"]);
            Assert.Equal(info.GetProperty("tls").GetProperty("fingerprintSha256").GetString(), query["f"]);
            Assert.Equal("Casa de Vera", query["n"]);
        }
        finally { program.Host.Settings.ServerName = before; }
    }

    [Fact]
    public async Task CertificateNearExpiryIsArchivedAndReplacedWhenTheLanRestarts()
    {
        // Opens the host's certificate folder directly, so that a certificate with only 10 days
        // left can be made the stored one.
        var store = new SimpleCertificateStore(program.Host.Paths.GetCertificateDirectory());
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=SYNEVIA LAN", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var expiring = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));
        var served = program.Host.Lan.TlsFingerprintSha256;
        store.ArchiveAndReplace(expiring);

        await program.Host.PauseLanAsync();
        await program.Host.ResumeLanAsync();
        var renewed = program.Host.Lan.TlsFingerprintSha256;
        Assert.True(program.Host.Lan.IsRunning);
        // After the restart, the served fingerprint must differ from the one served before and
        // from the near-expiry certificate. So the host issued a new certificate and did not load
        // the stored one.
        Assert.NotEqual(served, renewed);
        Assert.NotEqual(expiring.GetCertHashString(HashAlgorithmName.SHA256), renewed);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(store.CertificateDirectory, "archive"), "*.pfx"));
        var info = await ProgramFixture.JsonAsync(await program.Http.GetAsync("/api/v1/server/info"));
        Assert.Equal(renewed, info.GetProperty("tls").GetProperty("fingerprintSha256").GetString());
    }

    [Fact]
    public void WakeTargetIsTheWiredPhysicalAdapterPreferringTheOneWithAGateway()
    {
        // Every adapter is up, Ethernet, and has one address and the same last five MAC bytes.
        // Only the name, the first MAC byte, the address, the mask and the gateway flag vary.
        static NetworkAdapterInfo Adapter(string name, byte first, string ip, string mask, bool gateway) =>
            new(name, name, NetworkInterfaceType.Ethernet, OperationalStatus.Up, [first, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E],
                [new NetworkAdapterAddress(IPAddress.Parse(ip), IPAddress.Parse(mask))], gateway);
        var target = WakeTargetResolver.Resolve(
        [
            Adapter("eth0", 0x00, "192.168.1.10", "255.255.255.0", false),
            Adapter("eth1", 0x00, "10.0.8.5", "255.255.252.0", true),
            Adapter("vEthernet (WSL)", 0x00, "172.20.0.1", "255.255.240.0", true),
            Adapter("eth2", 0x02, "10.1.0.2", "255.255.255.0", true),
            Adapter("eth3", 0x00, "10.2.0.2", "255.255.255.254", true),
        ]);
        Assert.Equal(new WakeTarget("00:1A:2B:3C:4D:5E", "10.0.8.5", "255.255.252.0", "10.0.11.255"), target);
    }

    [Fact]
    public async Task WakeTargetRouteNeedsASessionAndServesThisMachinesAdapter()
    {
        // A request without a bearer token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.GetAsync("/api/v1/server/wake-target")).StatusCode);
        using var client = await program.SignInAsync("teo");
        var response = await client.GetAsync("/api/v1/server/wake-target");
        var body = await ProgramFixture.JsonAsync(response);
        // The expected answer depends on the machine. If the resolver finds an adapter here, the
        // route must report its MAC; if not, the route must answer 503 with the code
        // wake_target_unavailable.
        if (WakeTargetResolver.ResolveFromSystem() is { } expected)
            Assert.Equal(expected.MacAddress, body.GetProperty("macAddress").GetString());
        else
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal("wake_target_unavailable", body.GetProperty("code").GetString());
        }
    }
}
