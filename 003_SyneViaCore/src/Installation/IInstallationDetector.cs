/*
 * Declares how an installation is located and classified: by a general search, from an explicit
 * bootstrap pointer, or from a data directory. Each of the three returns the same
 * InstallationDetectionResult shape.
 */
using SyneVia.Core.Configuration;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Installation;

public interface IInstallationDetector
{
    /// <param name="bootstrapPath">Puntero explícito; si se omite se busca el de la instalación
    /// y, si no, la ruta fija por defecto.</param>
    /// <param name="dataDirectory">Instalación en carpeta controlada: bootstrap y Data dentro
    /// del ejecutable. Puede venir en blanco aun cuando el bootstrap ya exista.</param>
    InstallationDetectionResult Detect(string? bootstrapPath = null, string? dataDirectory = null);
    InstallationDetectionResult DetectFromBootstrap(string bootstrapPath);
    InstallationDetectionResult DetectFromDataDirectory(string dataDirectory);
}
