/*
 * Classifies an installation from two sources: the bootstrap file, which names the data directory,
 * and the data directory itself, whose database is checked by InstallationValidator and whose
 * marker is read by InstallationMarker. Detect picks the sources from the arguments it gets and
 * falls back to the default bootstrap path. The data-directory check rates a complete installation
 * only as bootstrap lost but data found. A readable bootstrap whose folder holds complete data is
 * reported as healthy; when Detect receives both paths and both results look complete, MergeResults
 * reports it as healthy, or as multiple installations when the two point at different folders.
 */
using SyneVia.Core.Configuration;

namespace SyneVia.Core.Installation;

/// <summary>
/// Keeps no state, so one instance can serve any number of Detect calls.
/// </summary>
public sealed class InstallationDetector : IInstallationDetector
{
    /// <summary>
    /// La instalación en curso la provisionó la ventana Instalar y la carpeta de datos está vacía → primer arranque.
    /// La comprobación de que <c>DataDirectory</c> está vacía evita perder datos ante un bootstrap manipulado que
    /// apunte a una carpeta con contenido: en ese caso se trata como instalación corrupta, no como primer arranque.
    /// </summary>
    public static bool IsProvisionedFirstRun(IrisBootstrap bootstrap)
    {
        // Returns false without touching the disk when the installer did not provision this
        // bootstrap or it names no data folder.
        if (!bootstrap.ProvisionedByInstaller || string.IsNullOrWhiteSpace(bootstrap.DataDirectory))
        {
            return false;
        }

        try
        {
            // Any entry, file or subfolder, rules out a first run; a missing folder or an access
            // error also yields false.
            return Directory.Exists(bootstrap.DataDirectory)
                   && !Directory.EnumerateFileSystemEntries(bootstrap.DataDirectory).Any();
        }
        catch
        {
            return false;
        }
    }

    public InstallationDetectionResult Detect(string? bootstrapPath = null, string? dataDirectory = null)
    {
        // With both paths, each source is checked on its own and then merged, so a bootstrap
        // pointing somewhere other than the given data folder can be detected.
        if (!string.IsNullOrWhiteSpace(bootstrapPath) && !string.IsNullOrWhiteSpace(dataDirectory))
        {
            var fromBootstrap = DetectFromBootstrap(bootstrapPath);
            var fromData = DetectFromDataDirectory(dataDirectory);
            return MergeResults(fromBootstrap, fromData);
        }

        if (!string.IsNullOrWhiteSpace(bootstrapPath))
        {
            return DetectFromBootstrap(bootstrapPath);
        }

        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            return DetectFromDataDirectory(dataDirectory);
        }

        // With no arguments, only the default bootstrap is tried; if it is absent, nothing is
        // installed.
        var defaultBootstrapPath = IrisBootstrap.DefaultPath;
        if (File.Exists(defaultBootstrapPath))
        {
            return DetectFromBootstrap(defaultBootstrapPath);
        }

        return InstallationDetectionResult.NoInstallation;
    }

    public InstallationDetectionResult DetectFromBootstrap(string bootstrapPath)
    {
        if (!File.Exists(bootstrapPath))
        {
            // The with expression copies the shared NoInstallation result and attaches the reason.
            return InstallationDetectionResult.NoInstallation with { Errors = ["Bootstrap no encontrado"] };
        }

        IrisBootstrap bootstrap;
        try
        {
            bootstrap = IrisBootstrap.Load(bootstrapPath);
        }
        catch (Exception ex)
        {
            // Any load failure is reported as corrupt, with the data directory unknown (null).
            return InstallationDetectionResult.Corrupt(null, bootstrapPath, $"Bootstrap corrupto: {ex.Message}");
        }

        if (string.IsNullOrWhiteSpace(bootstrap.DataDirectory))
        {
            return InstallationDetectionResult.NoInstallation with { Errors = ["Bootstrap sin DataDirectory"] };
        }

        var dataDir = bootstrap.DataDirectory;
        if (!Directory.Exists(dataDir))
        {
            // The bootstrap is readable but its folder is gone, so the result keeps the expected
            // data and install directories for the caller.
            return new InstallationDetectionResult(
                InstallationStateKind.DatosFaltantes,
                dataDir,
                bootstrapPath,
                bootstrap.InstallDirectory,
                null, false, false, null, null, null,
                ["Carpeta de datos no existe"], []);
        }

        var dataResult = DetectFromDataDirectory(dataDir);

        // The bootstrap side is a SinInstalacion placeholder, so MergeResults takes its first
        // branch whenever the data result is anything else and returns the data state with the
        // bootstrap path and install directory attached. Complete data reached through the
        // bootstrap means the bootstrap is not lost, so that state becomes healthy.
        var merged = MergeResults(
            new InstallationDetectionResult(
                InstallationStateKind.SinInstalacion,
                dataDir,
                bootstrapPath,
                bootstrap.InstallDirectory,
                null, false, false, null, null, null, [], []),
            dataResult);
        return merged.State == InstallationStateKind.BootstrapPerdidoPeroDatosEncontrados
            ? merged with { State = InstallationStateKind.InstalacionSana }
            : merged;
    }

    public InstallationDetectionResult DetectFromDataDirectory(string dataDirectory)
    {
        var warnings = new List<string>();
        var errors = new List<string>();

        if (!Directory.Exists(dataDirectory))
        {
            return InstallationDetectionResult.NoInstallation with { Errors = ["Carpeta de datos no existe"] };
        }

        var marker = InstallationMarker.Load(dataDirectory);
        var dbValidation = InstallationValidator.ValidateDatabase(dataDirectory);

        // The database is validated before the marker is consulted, so an invalid database means
        // corrupt whatever the marker says.
        if (!dbValidation.IsValid)
        {
            errors.AddRange(dbValidation.Errors);
            return InstallationDetectionResult.Corrupt(dataDirectory, null, string.Join("; ", dbValidation.Errors));
        }

        warnings.AddRange(dbValidation.Warnings);

        if (marker != null)
        {
            // A marker whose hash disagrees with the database only adds a warning and does not
            // change the state.
            if (!marker.Validate(dataDirectory))
            {
                warnings.Add("Marcador de instalación desincronizado con la base de datos (hash no coincide)");
            }
        }
        else
        {
            warnings.Add("No hay archivo marcador (iris.install.json)");
        }

        var state = DetermineState(marker, dbValidation, dataDirectory);

        return new InstallationDetectionResult(
            state,
            dataDirectory,
            marker?.BootstrapPath,
            null,
            dbValidation.StorageRoot,
            dbValidation.HasAdminUser,
            dbValidation.SetupCompleted,
            marker?.DatabaseHash,
            marker?.InstallId,
            marker?.Version,
            warnings,
            errors);
    }

    private static InstallationStateKind DetermineState(
        InstallationMarker? marker,
        InstallationValidator.ValidationResult validation,
        string dataDirectory)
    {
        if (marker == null)
        {
            // Without a marker the installation is incomplete, even when the database itself is
            // complete.
            return InstallationStateKind.InstalacionIncompleta;
        }

        // All three are required; for example, an admin user and finished setup with a blank
        // StorageRoot still count as incomplete.
        if (!validation.HasAdminUser || !validation.SetupCompleted || string.IsNullOrWhiteSpace(validation.StorageRoot))
        {
            return InstallationStateKind.InstalacionIncompleta;
        }

        // Complete data with a marker. This path knows nothing of a bootstrap, hence this state,
        // which a later merge may turn into InstalacionSana.
        return InstallationStateKind.BootstrapPerdidoPeroDatosEncontrados;
    }

    private static InstallationDetectionResult MergeResults(
        InstallationDetectionResult bootstrapResult,
        InstallationDetectionResult dataResult)
    {
        // An empty bootstrap side defers to the data result, adding only the bootstrap's location
        // fields.
        if (bootstrapResult.State == InstallationStateKind.SinInstalacion && dataResult.State != InstallationStateKind.SinInstalacion)
        {
            return dataResult with
            {
                BootstrapPath = bootstrapResult.BootstrapPath,
                InstallDirectory = bootstrapResult.InstallDirectory
            };
        }

        if (dataResult.State == InstallationStateKind.SinInstalacion)
        {
            return bootstrapResult;
        }

        // Both of these states mean the source found complete data.
        var bootstrapComplete = bootstrapResult.State == InstallationStateKind.InstalacionSana ||
                      bootstrapResult.State == InstallationStateKind.BootstrapPerdidoPeroDatosEncontrados;
        var dataComplete = dataResult.State == InstallationStateKind.InstalacionSana ||
                      dataResult.State == InstallationStateKind.BootstrapPerdidoPeroDatosEncontrados;

        if (bootstrapComplete && dataComplete)
        {
            var bootstrapDataDir = bootstrapResult.DataDirectory ?? string.Empty;
            var dataDir = dataResult.DataDirectory ?? string.Empty;
            // The two data directories are compared as plain strings ignoring case, with no path
            // normalisation.
            if (!string.Equals(bootstrapDataDir, dataDir, StringComparison.OrdinalIgnoreCase))
            {
                return new InstallationDetectionResult(
                    InstallationStateKind.MultiplesInstalaciones,
                    dataResult.DataDirectory,
                    bootstrapResult.BootstrapPath,
                    bootstrapResult.InstallDirectory,
                    dataResult.StorageRoot,
                    dataResult.HasAdminUser,
                    dataResult.SetupCompleted,
                    dataResult.DatabaseHash,
                    dataResult.InstallId,
                    dataResult.Version,
                    ["Bootstrap y carpeta de datos apuntan a ubicaciones distintas"],
                    []);
            }

            return dataResult with
            {
                State = InstallationStateKind.InstalacionSana,
                BootstrapPath = bootstrapResult.BootstrapPath,
                InstallDirectory = bootstrapResult.InstallDirectory
            };
        }

        // A corrupt database outranks whatever the bootstrap reported.
        if (dataResult.State == InstallationStateKind.InstalacionCorrupta)
        {
            return dataResult;
        }

        // Missing data from the bootstrap side wins over the remaining data states.
        if (bootstrapResult.State == InstallationStateKind.DatosFaltantes)
        {
            return bootstrapResult;
        }

        // Otherwise the data state stands, with the bootstrap path and install directory taken
        // from the bootstrap side.
        return dataResult with
        {
            BootstrapPath = bootstrapResult.BootstrapPath,
            InstallDirectory = bootstrapResult.InstallDirectory
        };
    }
}
