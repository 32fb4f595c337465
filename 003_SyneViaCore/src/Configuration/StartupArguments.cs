/*
 * Defines the command-line flags the program recognizes and builds the command line and the Task
 * Scheduler XML that start it at logon. BuildArguments is the shared core: BuildRunCommand puts
 * the quoted executable in front of it, and BuildTaskXml places it inside a logon-triggered task.
 * Both paths therefore carry the same --bootstrap, --nucleo and --autostart flags. Flag and option
 * matching ignores case.
 */
namespace SyneVia.Core.Configuration;

/// <summary>
/// Contrato de inicio del Panel de Administración.
/// La tarea de usuario abre el reloj, pero la instalación y operación del servidor siguen siendo
/// del Administrador; por eso la tarea no guarda contraseñas ni toca la identidad del servicio.
/// </summary>
public static class StartupArguments
{
    public const string AutostartFlag = "--autostart";
    public const string NucleoFlag = "--nucleo";
    public const string ResumeNucleoFlag = "--reabrir-nucleo";
    public const string FullAppFlag = "--app-completa";
    public const string OpenClientFlag = "--abrir-cliente";
    public const string PanelFlag = "--panel";
    public const string ServiceFlag = "--servicio";
    public const string InstallServiceFlag = "--instalar-servicio";
    public const string RemoveServiceFlag = "--quitar-servicio";
    public const string AccountOption = "--cuenta";
    /// <summary>
    /// ISO 8601 duration of twenty seconds, used as the logon trigger delay.
    /// </summary>
    public const string LogonDelay = "PT20S";

    public static string? GetOption(IReadOnlyList<string>? args, string option)
    {
        if (args is null) return null;
        // The loop stops one short of the end because an option needs a following value, so a
        // trailing "--cuenta" with nothing after it returns null.
        for (var i = 0; i < args.Count - 1; i++)
        {
            // Returns the token after the first match, even when that token is itself a flag.
            if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// Autostart implies núcleo, so a lone --autostart also counts.
    /// </summary>
    public static bool IsNucleo(IEnumerable<string> args) => HasFlag(args, NucleoFlag) || IsAutostart(args);
    /// <summary>
    /// Trims each argument before comparing, and returns false for a null list while skipping null
    /// entries.
    /// </summary>
    public static bool HasFlag(IEnumerable<string>? args, string flag)
        => args?.Any(arg => string.Equals(arg?.Trim(), flag, StringComparison.OrdinalIgnoreCase)) == true;
    public static bool IsAutostart(IEnumerable<string> args) => HasFlag(args, AutostartFlag);

    /// <summary>
    /// Argumentos de inicio del Núcleo: el puntero de arranque explícito más las banderas
    /// de núcleo y autoarranque, para que el propio programa se ubique en la bandeja del sistema.
    /// </summary>
    public static string BuildArguments(string bootstrapPath)
    {
        if (string.IsNullOrWhiteSpace(bootstrapPath))
            throw new ArgumentException("Falta la configuración de arranque.", nameof(bootstrapPath));

        // Example: D:\Iris\bootstrap.json gives --bootstrap "D:\Iris\bootstrap.json" --nucleo
        // --autostart.
        return $"--bootstrap \"{bootstrapPath}\" {NucleoFlag} {AutostartFlag}";
    }

    public static string BuildRunCommand(string executable, string bootstrapPath)
    {
        if (string.IsNullOrWhiteSpace(executable)) throw new ArgumentException("Falta el ejecutable.", nameof(executable));
        return $"\"{executable}\" {BuildArguments(bootstrapPath)}";
    }

    public static string BuildTaskXml(string executable, string bootstrapPath, string userId)
    {
        // Escapes XML special characters so that paths and user names containing &, < or quotes
        // stay valid inside the elements.
        static string EscapeXml(string value) => System.Security.SecurityElement.Escape(value) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(executable)) throw new ArgumentException("Falta el ejecutable.", nameof(executable));
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("Falta el usuario.", nameof(userId));

        var arguments = BuildArguments(bootstrapPath);
        // The task's working directory is the executable's folder; a bare file name gives an empty
        // string.
        var workingDirectory = Path.GetDirectoryName(executable) ?? string.Empty;

        // The $$ raw string interpolates only double braces. The task runs as the given user with
        // an interactive token at least privilege, ignores new instances while one is running, has
        // no time limit and keeps running on battery.
        return $$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Description>Abre IRIS Núcleo junto al reloj al iniciar sesión para que el servidor del celular esté disponible.</Description>
  </RegistrationInfo>
  <Triggers>
    <LogonTrigger>
      <Enabled>true</Enabled>
      <UserId>{{EscapeXml(userId)}}</UserId>
      <Delay>{{LogonDelay}}</Delay>
    </LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>{{EscapeXml(userId)}}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>LeastPrivilege</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>5</Priority>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>{{EscapeXml(executable)}}</Command>
      <Arguments>{{EscapeXml(arguments)}}</Arguments>
      <WorkingDirectory>{{EscapeXml(workingDirectory)}}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>
""";
    }
}
