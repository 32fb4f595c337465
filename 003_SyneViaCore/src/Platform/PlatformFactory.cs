/*
 * Process-wide access to the platform pieces the Core needs when no program supplies its own: the
 * standard folders, the DPAPI secret protector and the TLS certificate store. The certificate
 * store is loaded by name from the SyneVia.App assembly when present (no Core->App reference);
 * otherwise the Core's own file store is used. A host program may replace Paths or
 * SecretProtector before building the Core.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyneVia.Core.Platform;

public static class PlatformFactory
{
    private const string WindowsStoreType = "SyneVia.App.Platform.Windows.WindowsCertificateStore, SyneVia.App";

    public static IPlatformPaths Paths { get; set; } = new DefaultPlatformPaths();

    public static ISecretProtector SecretProtector { get; set; } = new DpapiSecretProtector();

    public static ICertificateFileStore CreateCertificateStore(string certificateDirectory)
    {
        Type? type = null;
        try { type = Type.GetType(WindowsStoreType, throwOnError: false); }
        catch { }
        // A missing assembly, type or string constructor falls back to the Core's own store.
        if (type?.GetConstructor([typeof(string)])?.Invoke([certificateDirectory]) is ICertificateFileStore store)
            return store;
        return new SimpleCertificateStore(certificateDirectory);
    }

    /// <summary>
    /// Machine-wide folders under ProgramData\SYNEVIA, shared by every account of the PC, like
    /// the bootstrap pointer.
    /// </summary>
    private sealed class DefaultPlatformPaths : IPlatformPaths
    {
        public bool IsWindows => OperatingSystem.IsWindows();

        public string GetConfigDirectory()
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(programData))
                programData = IsWindows ? "C:\\ProgramData" : Path.Combine(Path.GetTempPath(), "ProgramData");
            return Path.Combine(programData, "SYNEVIA");
        }

        public string GetDataDirectory() => Path.Combine(GetConfigDirectory(), "Data");

        public string GetCertificateDirectory() => Path.Combine(GetConfigDirectory(), "tls");

        public string GetDefaultStorageRoot() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SYNEVIA");

        public string GetAppDirectory() => AppContext.BaseDirectory;
    }

    /// <summary>
    /// DPAPI with machine scope, so any account on this PC running the Core can read the secrets
    /// it stored; other machines cannot.
    /// </summary>
    private sealed class DpapiSecretProtector : ISecretProtector
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyneVia.Core.Secrets.v1");

        public string Protect(string plainText)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Los secretos solo se pueden proteger en Windows.");
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(bytes);
        }

        public string Unprotect(string protectedBase64)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Los secretos solo se pueden leer en Windows.");
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
