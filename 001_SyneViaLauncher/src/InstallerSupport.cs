/*
 * Where an installation made by the installer keeps its bootstrap pointer: the machine-wide
 * location shared by every account, the same one the core reads.
 */
using SyneVia.Core.Configuration;

namespace SyneVia.Launcher;

public static class InstallerSupport
{
    public static string DefaultBootstrapPath => IrisBootstrap.ProgramDataPath;
}
