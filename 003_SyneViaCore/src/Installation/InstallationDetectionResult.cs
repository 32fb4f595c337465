/*
 * Immutable result of an installation check, carrying the detected state, the known paths, the
 * admin and setup flags, the database fingerprint, the install id and version, and lists of
 * warnings and errors. The derived properties sort the state into healthy, needs setup,
 * recoverable or corrupt. The three factories build the common shapes so callers don't have to
 * fill every field.
 */
namespace SyneVia.Core.Installation;

public sealed record InstallationDetectionResult(
    InstallationStateKind State,
    string? DataDirectory,
    string? BootstrapPath,
    string? InstallDirectory,
    string? StorageRoot,
    bool HasAdminUser,
    bool SetupCompleted,
    string? DatabaseHash,
    string? InstallId,
    string? Version,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors
)
{
    public bool IsHealthy => State == InstallationStateKind.InstalacionSana;
    /// <summary>
    /// The four flag properties cover disjoint state sets, so at most one of them is true for any
    /// result.
    /// </summary>
    public bool RequiresSetup => State is InstallationStateKind.SinInstalacion or InstallationStateKind.InstalacionIncompleta;
    public bool CanRecover => State is InstallationStateKind.BootstrapPerdidoPeroDatosEncontrados;
    public bool IsCorrupt => State == InstallationStateKind.InstalacionCorrupta;

    /// <summary>
    /// The admin and setup flags are hard-coded to true and the warning and error lists are empty,
    /// whatever the caller checked, and DatabaseHash is left null even though the install record
    /// keeps one.
    /// </summary>
    public static InstallationDetectionResult Healthy(
        string dataDirectory,
        string bootstrapPath,
        string installDirectory,
        string storageRoot,
        string installId,
        string version) => new(
            InstallationStateKind.InstalacionSana,
            dataDirectory,
            bootstrapPath,
            installDirectory,
            storageRoot,
            HasAdminUser: true,
            SetupCompleted: true,
            DatabaseHash: null,
            InstallId: installId,
            Version: version,
            Warnings: Array.Empty<string>(),
            Errors: Array.Empty<string>()
        );

    /// <summary>
    /// Because this is an expression-bodied property, each read builds a new instance with every
    /// optional field null and both flags false.
    /// </summary>
    public static InstallationDetectionResult NoInstallation => new(
        InstallationStateKind.SinInstalacion,
        DataDirectory: null,
        BootstrapPath: null,
        InstallDirectory: null,
        StorageRoot: null,
        HasAdminUser: false,
        SetupCompleted: false,
        DatabaseHash: null,
        InstallId: null,
        Version: null,
        Warnings: Array.Empty<string>(),
        Errors: Array.Empty<string>()
    );

    /// <summary>
    /// Only the two paths known when the failure was found are kept, and the single message becomes
    /// a one-item Errors list.
    /// </summary>
    public static InstallationDetectionResult Corrupt(
        string? dataDirectory,
        string? bootstrapPath,
        string error) => new(
            InstallationStateKind.InstalacionCorrupta,
            dataDirectory,
            bootstrapPath,
            InstallDirectory: null,
            StorageRoot: null,
            HasAdminUser: false,
            SetupCompleted: false,
            DatabaseHash: null,
            InstallId: null,
            Version: null,
            Warnings: Array.Empty<string>(),
            Errors: [error]
        );
}
