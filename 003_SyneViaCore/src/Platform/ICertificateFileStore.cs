/*
 * Declares the certificate file store contract: LoadOrCreate returns an X509 certificate paired
 * with a pin string, next to members for replacing the certificate, exposing its paths and
 * protecting them.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Services;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Platform;

public interface ICertificateFileStore
{
    (System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate, string Pin) LoadOrCreate();
    void ArchiveAndReplace(System.Security.Cryptography.X509Certificates.X509Certificate2 newCertificate);
    string CertificatePath { get; }
    string CertificateDirectory { get; }
    void ProtectPaths();
}
