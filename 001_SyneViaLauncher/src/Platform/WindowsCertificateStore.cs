/*
 * The program's TLS certificate store, loaded by LanServer from this assembly by name. It keeps the
 * self-signed server certificate in the certificate folder through the core's file store
 * (SimpleCertificateStore: created on first use, reloaded afterwards, archived when replaced, with
 * its SHA-256 pin, the fingerprint clients pair with).
 */
using System.Security.Cryptography.X509Certificates;
using SyneVia.Core.Platform;

namespace SyneVia.App.Platform.Windows;

public sealed class WindowsCertificateStore(string certDir) : ICertificateFileStore
{
    private readonly SimpleCertificateStore _files = new(certDir);

    public string CertificatePath => _files.CertificatePath;
    public string CertificateDirectory => _files.CertificateDirectory;
    public (X509Certificate2 Certificate, string Pin) LoadOrCreate() => _files.LoadOrCreate();
    public void ArchiveAndReplace(X509Certificate2 newCertificate) => _files.ArchiveAndReplace(newCertificate);
    public void ProtectPaths() => _files.ProtectPaths();
}
