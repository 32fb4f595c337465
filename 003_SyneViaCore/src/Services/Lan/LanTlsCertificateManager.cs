/*
 * Loads the server's TLS certificate through an injected file store and records whether secure
 * mode is on. The manager does not do any file work itself: loading, archiving and path protection
 * all go to ICertificateFileStore. Any load failure is surfaced as LanTlsException with the cause
 * kept as the inner exception. LanTlsCertificate pairs the loaded certificate with its
 * fingerprint, and LanTlsState publishes the enabled flag and fingerprint under one lock.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SyneVia.Core.Platform;

namespace SyneVia.Core.Services.Lan;

/// <summary>
/// Error controlado de la capa TLS de la red domestica.
/// </summary>
public sealed class LanTlsException : Exception
{
    public LanTlsException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Certificado TLS del servidor con su huella precalculada.
/// </summary>
internal sealed class LanTlsCertificate : IDisposable
{
    /// <summary>
    /// The wrapper owns the certificate, so disposing the wrapper disposes the certificate it
    /// holds.
    /// </summary>
    public LanTlsCertificate(X509Certificate2 certificate, string fingerprintSha256)
    {
        Certificate = certificate;
        FingerprintSha256 = fingerprintSha256;
    }

    public X509Certificate2 Certificate { get; }

    public string FingerprintSha256 { get; }

    public void Dispose() => Certificate.Dispose();
}

/// <summary>
/// Gestion del certificado TLS de iris-lan.pfx: carga, archivado y protección de rutas.
/// </summary>
internal sealed class LanTlsCertificateManager
{
    internal const string CertificateFileName = "iris-lan.pfx";
    internal const string ArchiveDirectoryName = "archive";
    internal const int RenewalWindowDays = 30;
    internal const int ValidityDays = 1825;
    private const int ArchiveRetention = 5;

    private readonly ICertificateFileStore _certificateStore;

    public LanTlsCertificateManager(ICertificateFileStore certificateStore)
    {
        _certificateStore = certificateStore;
    }

    public static string GetTlsDirectory(IPlatformPaths paths) => paths.GetCertificateDirectory();

    /// <summary>
    /// Returns the certificate directory from the platform paths joined with "iris-lan.pfx".
    /// </summary>
    public static string GetCertificatePath(IPlatformPaths paths) =>
        Path.Combine(GetTlsDirectory(paths), CertificateFileName);

    public LanTlsCertificate LoadOrCreate()
    {
        try
        {
            var (certificate, fingerprint) = _certificateStore.LoadOrCreate();
            return new LanTlsCertificate(certificate, fingerprint);
        }
        catch (LanTlsException)
        {
            // A LanTlsException thrown by the store is rethrown as it is, so it is not nested
            // inside a second one carrying the generic message.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as I/O, permission or cryptographic errors, is wrapped with
            // the original exception as the inner exception.
            throw new LanTlsException("No se pudo preparar el certificado TLS del servidor. Comprueba los permisos de los datos internos de SYNEVIA.", ex);
        }
    }

    public void ArchiveAndReplace(X509Certificate2 newCertificate) =>
        _certificateStore.ArchiveAndReplace(newCertificate);

    public void ProtectPaths() => _certificateStore.ProtectPaths();
}

/// <summary>
/// Estado TLS publicado por el servicio: activo o no, y huella vigente.
/// </summary>
internal sealed class LanTlsState
{
    /// <summary>
    /// One lock guards both fields so that the flag and the fingerprint always change together.
    /// </summary>
    private readonly object _gate = new();
    private bool _enabled;
    private string? _fingerprintSha256;

    public bool Enabled
    {
        get
        {
            lock (_gate)
            {
                return _enabled;
            }
        }
    }

    public string? FingerprintSha256
    {
        get
        {
            lock (_gate)
            {
                return _fingerprintSha256;
            }
        }
    }

    /// <summary>
    /// Reads both values under one lock. Reading Enabled and then FingerprintSha256 separately
    /// could straddle a SetInactive call and see true with a null fingerprint.
    /// </summary>
    public (bool Enabled, string? Fingerprint) Snapshot()
    {
        lock (_gate)
        {
            return (_enabled, _fingerprintSha256);
        }
    }

    public void SetActive(string fingerprintSha256)
    {
        lock (_gate)
        {
            _enabled = true;
            _fingerprintSha256 = fingerprintSha256;
        }
    }

    /// <summary>
    /// Clears the fingerprint along with the flag, so after this call FingerprintSha256 reads null.
    /// </summary>
    public void SetInactive()
    {
        lock (_gate)
        {
            _enabled = false;
            _fingerprintSha256 = null;
        }
    }
}
