/*
 * Enumerates installation states, from none and healthy through lost pointer, missing data,
 * incomplete and corrupt, to several installations.
 */
using SyneVia.Core.Configuration;

namespace SyneVia.Core.Installation;

public enum InstallationStateKind
{
    SinInstalacion,
    InstalacionSana,
    BootstrapPerdidoPeroDatosEncontrados,
    DatosFaltantes,
    InstalacionIncompleta,
    InstalacionCorrupta,
    MultiplesInstalaciones,
}
