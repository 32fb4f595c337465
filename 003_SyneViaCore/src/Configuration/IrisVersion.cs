/*
 * Resolves the application version once, when the type is initialized, and classifies it by stage.
 * Number caches the result of Read, while Stage and Display recompute from it on every access
 * through StageOf and DisplayOf, which also accept any other version string.
 */
using System.Reflection;

namespace SyneVia.Core.Configuration;

/// <summary>
/// Versión unica de SyneVia para toda la aplicacion. Se resuelve en tiempo
/// de ejecucion leyendo el atributo InformationalVersion del ensamblado, que se
/// inyecta al compilar. Asi pantallas, logins, firmas y manifiestos muestran
/// siempre la misma cifra. Si el atributo falta se usa la versión del ensamblado
/// (3 componentes) y, en último caso, "0.0.0".
/// Las versiones 1.x o superiores son finales; por debajo de 1, una menor de 9 o más
/// se rotula como beta y el resto como en desarrollo.
/// </summary>
public static class IrisVersion
{
    /// <summary>Número oficial (3 componentes), ej. "2.2.0" o "2.2.0-beta.13".</summary>
    public static string Number { get; } = Read();

    /// <summary>Clasificación de madurez derivada del número, "" si es final.</summary>
    public static string Stage => StageOf(Number);

    /// <summary>Forma entera: "0.9.8 (beta)" o "2.2.0".</summary>
    public static string Display => DisplayOf(Number);

    /// <summary>Clasifica un número de versión: "" (final), "beta" o "en desarrollo".</summary>
    public static string StageOf(string number)
    {
        // Version.TryParse rejects suffixes, so "2.2.0-beta.13" gets no stage label and is
        // displayed unchanged.
        if (!Version.TryParse(number, out var v)) return string.Empty;;
        if (v.Major >= 1) return string.Empty;;
        // Example: "0.9.8" has Minor 9 and is labelled beta, while "0.8.1" is labelled en
        // desarrollo.
        return v.Minor >= 9 ? "beta" : "en desarrollo";
    }

    /// <summary>Lo mismo, con el rotulo adjunto: "0.9.8 (beta)" o "2.2.0".</summary>
    public static string DisplayOf(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return string.Empty;;

        var stage = StageOf(number);
        return stage.Length > 0 ? $"{number} ({stage})" : number;
    }

    private static string Read()
    {
        var info = typeof(IrisVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // La compilación puede agregar "+metadata"; se descarta.
        var clean = info?.Split('+')[0].Trim();
        // "2.2.0+abc" becomes "2.2.0"; an attribute that holds only metadata becomes empty and
        // falls through to the assembly version.
        if (!string.IsNullOrWhiteSpace(clean)) return clean;

        return typeof(IrisVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
