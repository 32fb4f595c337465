/*
 * Holds the per-machine pointer to where the data lives and persists it as indented JSON. Load
 * returns a fresh default instance (Portable mode, empty DataDirectory) when the file is absent or
 * deserializes to null, so callers check IsConfigured rather than null. Save creates the parent
 * folder, stamps UpdatedAt, writes a sibling .tmp file and moves it over the target. The caller
 * chooses the path, either DefaultPath under the user's local data or ProgramDataPath shared by
 * every account.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVia.Core.Configuration;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunMode
{
    Portable,
    Installed,
}

/// <summary>
/// El “puntero” a los datos de SyneVia. Vive en UN sitio fijo por equipo
/// (%LOCALAPPDATA%\SyneVia\bootstrap.json) y apunta a dónde están los datos.
///
/// Por qué existe: el instalador es reinstalable (portable), así que los datos
/// (cuentas, BD, archivos, certificado) NO pueden vivir en la carpeta de instalación.
/// El instalador, al desinstalar, la borra entera — si ahí estuvieran los datos se
/// perderían. Los datos viven fuera y el bootstrap solo recuerda dónde.
///
/// Data es la fuente de verdad y suele estar en la nube (OneDrive/Drive), así que
/// un cambio de equipo se resuelve eligiendo esa misma carpeta: la instalación local
/// se recupera sola y todo sigue igual.
/// </summary>
public sealed class IrisBootstrap
{
    /// <summary>Versión oficial de SyneVia.</summary>
    public static string CurrentVersion => IrisVersion.Number;

    public RunMode Mode { get; set; } = RunMode.Portable;

    /// <summary>Carpeta de instalación (puede borrarse y reinstalarse sin perder datos).</summary>
    public string InstallDirectory { get; set; } = string.Empty;

    /// <summary>Carpeta desde la que arranca el sistema.</summary>
    public string? PortableRoot { get; set; }

    /// <summary>Área propietaria de datos (puede estar en la nube).</summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>Ubicación logica de archivos cuando no coincide con Data.</summary>
    public string? StorageDirectory { get; set; }

    /// <summary>Ubicación logica de respaldos cuando no coincide con Data.</summary>
    public string? BackupDirectory { get; set; }

    /// <summary>Ubicación logica de certificados cuando no coincide con Data.</summary>
    public string? CertificateDirectory { get; set; }

    /// <summary>Indica que el instalador ya definió Data; el primer arranque no debe sustituirlo.</summary>
    public bool ProvisionedByInstaller { get; set; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of the file; a DataDirectory made only of spaces
    /// counts as not configured.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(DataDirectory);

    /// <summary>Versión con la que se aprovisionó/migró por última vez esta carpeta.</summary>
    public string AppVersion { get; set; } = CurrentVersion;

    /// <summary>
    /// Load keeps the stored value when the file has one, and Save always replaces it with the
    /// current UTC time before writing.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Ubicación FIJA del puntero, independiente de qué carpeta sea "Data".</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyneVia",
            "bootstrap.json");

    /// <summary>
    /// Ubicación IGUAL PARA TODOS los usuarios del equipo.
    /// La instalación y los datos valen para la cuenta administradora y para cualquier cuenta que lo use;
    /// el puntero no puede vivir en el AppData de un usuario concreto.
    /// </summary>
    public static string ProgramDataPath
    {
        get
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Falls back to a fixed root when the special folder lookup returns an empty string,
            // so the result is never a relative path.
            if (string.IsNullOrWhiteSpace(programData)) programData = "C:\\ProgramData";
            return Path.Combine(programData, "SYNEVIA", "bootstrap.json");
        }
    }

    /// <summary>
    /// Case-insensitive matching lets Load accept property names in any casing, and the enum
    /// converter reads and writes RunMode by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static IrisBootstrap Load(string path)
    {
        if (!File.Exists(path)) return new IrisBootstrap();
        var json = File.ReadAllText(path);
        // A file containing the JSON literal null yields a default instance, while malformed JSON
        // throws JsonException to the caller.
        return JsonSerializer.Deserialize<IrisBootstrap>(json, JsonOptions) ?? new IrisBootstrap();
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        UpdatedAt = DateTimeOffset.UtcNow;
        // Escritura atómica: nunca dejar el puntero a medio escribir.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        // If the write fails partway, the existing pointer is left as it was and only the .tmp
        // file is incomplete.
        File.Move(tmp, path, overwrite: true);
    }
}
