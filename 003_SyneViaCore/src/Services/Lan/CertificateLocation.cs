/*
 * Chooses the folder that holds the LAN TLS certificate, preferring a "tls" subfolder of the data
 * directory. A certificate in a legacy folder is copied there once, verified byte for byte and
 * then renamed into place. Checks run in a fixed order: target file present, legacy equal to
 * target, volume permissions, legacy file present. VolumeSupportsPermissions fits the
 * supportsPermissions parameter, reporting true only for NTFS or ReFS.
 */
using System.IO;

namespace SyneVia.Core.Services.Lan;

public static class CertificateLocation
{
    public const string CertificateFileName = "iris-lan.pfx";

    /// <summary>
    /// The persistent directory for the LAN TLS certificate. A certificate found in the
    /// legacy directory is copied here so the fingerprint users already trusted does not change.
    ///
    /// If the data drive cannot hold NTFS permissions (exFAT and similar), the certificate
    /// stays where it is, because the key file needs the file ACL.
    ///
    /// Failed migrations leave the original certificate in place; an orphan partial copy is
    /// removed and the old location keeps being used.
    /// </summary>
    public static string Resolve(
        string dataDirectory,
        string? legacyDirectory,
        Func<string, bool> supportsPermissions,
        Action<string>? log = null)
    {
        // Example: "D:\Iris" resolves to "D:\Iris\tls".
        var targetDirectory = Path.Combine(Path.GetFullPath(dataDirectory), "tls");
        var targetFile = Path.Combine(targetDirectory, CertificateFileName);

        // An existing target always wins, so a successful migration is never repeated.
        if (File.Exists(targetFile))
            return targetDirectory;

        // Legacy only means a directory that is not the current target.
        var legacyFull = string.IsNullOrWhiteSpace(legacyDirectory) ? null : Path.GetFullPath(legacyDirectory);
        // Trailing separators are trimmed and case is ignored, so "D:\Iris\tls\" matches
        // "d:\iris\tls".
        if (legacyFull != null &&
            string.Equals(legacyFull.TrimEnd(Path.DirectorySeparatorChar),
                          targetDirectory.TrimEnd(Path.DirectorySeparatorChar),
                          StringComparison.OrdinalIgnoreCase))
            return targetDirectory;

        bool permitted;
        // A check that throws is treated as no permission support.
        try { permitted = supportsPermissions(dataDirectory); }
        catch { permitted = false; }

        if (!permitted)
        {
            // The key must stay readable: keep using the current location.
            log?.Invoke($"La unidad de datos no admite permisos NTFS; el certificado TLS sigue en {legacyFull ?? targetDirectory}.");
            // With no legacy folder given, this falls back to the target folder.
            return legacyFull ?? targetDirectory;
        }

        var source = legacyFull == null ? null : Path.Combine(legacyFull, CertificateFileName);
        // No legacy certificate means nothing to copy; the target folder is used even though it
        // holds no file yet.
        if (source == null || !File.Exists(source))
            return targetDirectory;

        // Copy, do not move: if the process dies mid-way nothing may be left without a cert.
        var temporary = targetFile + ".migrating";
        try
        {
            Directory.CreateDirectory(targetDirectory);
            // Overwrite replaces a side file left behind by an interrupted earlier run.
            File.Copy(source, temporary, overwrite: true);

            // The bytes are compared before the copy takes the real name, so the copied
            // certificate is identical and keeps its fingerprint.
            var original = File.ReadAllBytes(source);
            var copy = File.ReadAllBytes(temporary);
            if (!original.AsSpan().SequenceEqual(copy))
                throw new IOException("La copia del certificado no coincide con el original.");

            // Only a verified copy appears under the final name, and the legacy file is left
            // untouched.
            File.Move(temporary, targetFile);
            log?.Invoke($"Certificado TLS copiado de {legacyFull} a {targetDirectory}; la huella no cambia.");
            return targetDirectory;
        }
        catch (Exception ex)
        {
            // Remove the orphan partial copy (the .migrating side file). These cleanup
            // failures are not logged: the migration problem is reported below.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            log?.Invoke($"No se pudo copiar el certificado TLS a {targetDirectory}; se sigue usando {legacyFull}: {ex.Message}");
            // legacyFull cannot be null here, because reaching the copy required a legacy source
            // file.
            return legacyFull!;
        }
    }

    public static bool VolumeSupportsPermissions(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root)) return false;
        // DriveFormat names the file system of the root, for example "C:\".
        var format = new DriveInfo(root).DriveFormat;
        return format.Equals("NTFS", StringComparison.OrdinalIgnoreCase) ||
               format.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
    }
}
