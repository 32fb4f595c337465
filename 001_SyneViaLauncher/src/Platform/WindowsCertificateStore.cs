/*
 * The program's TLS certificate store, loaded by LanServer from this assembly by name. It keeps a
 * self-signed server certificate as iris-lan.pfx in the certificate folder, creates it on first
 * use, reloads it afterwards and hands back its SHA-256 pin (the fingerprint clients pair with).
 * A replaced certificate moves to the archive folder beside it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SyneVia.Core.Platform;

namespace SyneVia.App.Platform.Windows;

public sealed class WindowsCertificateStore : ICertificateFileStore
{
    private const int ValidityDays = 1825;

    public WindowsCertificateStore(string certDir)
    {
        CertificateDirectory = certDir;
        CertificatePath = Path.Combine(certDir, "iris-lan.pfx");
    }

    public string CertificatePath { get; }
    public string CertificateDirectory { get; }

    public (X509Certificate2 Certificate, string Pin) LoadOrCreate()
    {
        Directory.CreateDirectory(CertificateDirectory);
        if (!File.Exists(CertificatePath))
            Write(Create());
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(CertificatePath, null, X509KeyStorageFlags.Exportable);
        return (certificate, certificate.GetCertHashString(HashAlgorithmName.SHA256));
    }

    public void ArchiveAndReplace(X509Certificate2 newCertificate)
    {
        if (File.Exists(CertificatePath))
        {
            var archive = Path.Combine(CertificateDirectory, "archive");
            Directory.CreateDirectory(archive);
            File.Move(CertificatePath, Path.Combine(archive, $"iris-lan-{DateTime.UtcNow:yyyyMMddHHmmss}.pfx"), overwrite: true);
        }
        Write(newCertificate);
    }

    public void ProtectPaths()
    {
        if (OperatingSystem.IsWindows()) return;
        if (Directory.Exists(CertificateDirectory))
            File.SetUnixFileMode(CertificateDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (File.Exists(CertificatePath))
            File.SetUnixFileMode(CertificatePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private void Write(X509Certificate2 certificate)
    {
        Directory.CreateDirectory(CertificateDirectory);
        var temp = CertificatePath + ".tmp";
        File.WriteAllBytes(temp, certificate.Export(X509ContentType.Pfx));
        File.Move(temp, CertificatePath, overwrite: true);
        ProtectPaths();
    }

    private static X509Certificate2 Create()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=SYNEVIA LAN", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddDays(ValidityDays));
    }
}
