/*
 * File-based TLS certificate store used when the Windows store from SyneVia.App is not available
 * (test processes, other platforms). The certificate lives as iris-lan.pfx in the given folder,
 * protected by a random password kept beside it in iris-lan.pin; a missing, unreadable or nearly
 * expired certificate is archived and replaced by a new self-signed one. The pin returned with the certificate
 * is its SHA-256 fingerprint, which clients pin.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyneVia.Core.Platform;

public sealed class SimpleCertificateStore : ICertificateFileStore
{
    private const string FileName = "iris-lan.pfx";
    private const string PasswordFileName = "iris-lan.pin";
    private const int ValidityDays = 1825;
    private const int RenewalWindowDays = 30;
    private const int ArchiveRetention = 5;
    private readonly object _gate = new();

    public SimpleCertificateStore(string certificateDirectory)
    {
        if (string.IsNullOrWhiteSpace(certificateDirectory))
            throw new ArgumentException("La carpeta del certificado es obligatoria.", nameof(certificateDirectory));
        CertificateDirectory = Path.GetFullPath(certificateDirectory);
        CertificatePath = Path.Combine(CertificateDirectory, FileName);
    }

    public string CertificatePath { get; }
    public string CertificateDirectory { get; }
    private string PasswordPath => Path.Combine(CertificateDirectory, PasswordFileName);

    public (X509Certificate2 Certificate, string Pin) LoadOrCreate()
    {
        lock (_gate)
        {
            var certificate = TryLoad();
            if (certificate is null || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow.AddDays(RenewalWindowDays))
            {
                // Any existing file, unreadable or about to expire, is archived rather than lost.
                using (var created = CreateSelfSigned())
                    ArchiveAndReplace(created);
                certificate?.Dispose();
                certificate = TryLoad() ?? throw new CryptographicException("No se pudo releer el certificado TLS recién creado.");
            }
            return (certificate, certificate.GetCertHashString(HashAlgorithmName.SHA256));
        }
    }

    public void ArchiveAndReplace(X509Certificate2 newCertificate)
    {
        ArgumentNullException.ThrowIfNull(newCertificate);
        if (!newCertificate.HasPrivateKey)
            throw new ArgumentException("El certificado nuevo debe incluir su clave privada.", nameof(newCertificate));
        lock (_gate)
        {
            if (File.Exists(CertificatePath))
            {
                var archive = Path.Combine(CertificateDirectory, "archive");
                Directory.CreateDirectory(archive);
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Copy(CertificatePath, Path.Combine(archive, $"iris-lan-{stamp}.pfx"), overwrite: true);
                if (File.Exists(PasswordPath))
                    File.Copy(PasswordPath, Path.Combine(archive, $"iris-lan-{stamp}.pin"), overwrite: true);
                // Keeps the newest archived certificates only (names sort by date).
                foreach (var old in Directory.GetFiles(archive, "iris-lan-*.pfx").OrderDescending().Skip(ArchiveRetention))
                {
                    File.Delete(old);
                    File.Delete(Path.ChangeExtension(old, ".pin"));
                }
            }
            Save(newCertificate);
        }
    }

    /// <summary>Outside Windows the folder and files are limited to the owner.</summary>
    public void ProtectPaths()
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(CertificateDirectory))
            return;
        File.SetUnixFileMode(CertificateDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        foreach (var path in new[] { CertificatePath, PasswordPath })
        {
            if (File.Exists(path))
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>
    /// Tries the stored password, then none, so a PFX written without password by the program's
    /// own store in the same folder is read as well.
    /// </summary>
    private X509Certificate2? TryLoad()
    {
        if (!File.Exists(CertificatePath))
            return null;
        var password = File.Exists(PasswordPath) ? File.ReadAllText(PasswordPath).Trim() : null;
        foreach (var candidate in password is null ? new string?[] { null } : [password, null])
        {
            try
            {
                var certificate = X509CertificateLoader.LoadPkcs12FromFile(CertificatePath, candidate, X509KeyStorageFlags.Exportable);
                if (certificate.HasPrivateKey)
                    return certificate;
                certificate.Dispose();
            }
            catch (CryptographicException) { }
        }
        return null;
    }

    /// <summary>Writes the PFX under a fresh password, through temporary files and renames.</summary>
    private void Save(X509Certificate2 certificate)
    {
        Directory.CreateDirectory(CertificateDirectory);
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        File.WriteAllBytes(CertificatePath + ".tmp", certificate.Export(X509ContentType.Pfx, password));
        File.WriteAllText(PasswordPath + ".tmp", password);
        File.Move(CertificatePath + ".tmp", CertificatePath, overwrite: true);
        File.Move(PasswordPath + ".tmp", PasswordPath, overwrite: true);
        ProtectPaths();
    }

    private static X509Certificate2 CreateSelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=SYNEVIA LAN", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddDays(ValidityDays));
    }
}
