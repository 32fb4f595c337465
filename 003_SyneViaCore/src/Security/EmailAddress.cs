/*
 * Checks that a trimmed string is a bare email address with a dotted domain, and shortens
 * addresses for log output. IsValid returns the trimmed form through its out parameter even when
 * it reports false.
 */
using System.Net.Mail;

namespace SyneVia.Core.Security;

/// <summary>
/// Valida correos para el flujo de establecimiento de clave y su identificador estable
/// dentro del sistema. Conserva la comparación insensible a mayúsculas ya usada.
/// </summary>
public static class EmailAddress
{
    /// <summary>Límite práctico de un correo: suficiente para cualquier buzón real.</summary>
    public const int MaxLength = 254;

    /// <summary>Versión canónica usada como identificador de la cuenta.</summary>
    public static string Normalize(string? email) => (email ?? string.Empty).Trim();

    /// <summary>
    /// Indica si el correo tiene forma utilizable. Comprueba la dirección contra el
    /// formato estándar conservando también la comparación sin distinguir mayúsculas.
    /// </summary>
    public static bool IsValid(string? email, out string normalized)
    {
        // Normalize only trims surrounding whitespace; letter case is kept as typed.
        normalized = Normalize(email);

        // Five characters is the shortest length that can pass the later checks: one local
        // character, '@', and a domain such as "b.c".
        if (normalized.Length < 5 || normalized.Length > MaxLength)
        {
            return false;
        }

        // MailAddress also accepts forms such as a display name with the address in angle
        // brackets; comparing its Address with the input, ignoring case, rejects those.
        if (!MailAddress.TryCreate(normalized, out var parsed))
        {
            return false;
        }

        // Debe ser una dirección pura, sin nombre de visualización ni formatos alternativos.
        if (!string.Equals(parsed.Address, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The last '@' splits the local part from the domain, and an empty side on either fails.
        var at = normalized.LastIndexOf('@');
        if (at <= 0 || at == normalized.Length - 1)
        {
            return false;
        }

        // Debe alcanzar algún dominio: ni etiqueta única, ni con los puntos en los extremos.
        var domain = normalized[(at + 1)..];
        // Example: a domain of "localhost" has no dot and fails, as do ".com" and "com.".
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    /// <summary>Oculta parte de la dirección antes de escribirla en la bitácora.</summary>
    public static string Mask(string email)
    {
        // Keeps at most two local characters plus the whole domain, so a local part "abcde" shows
        // as "ab***" and "a" shows as "a***"; with no '@', or '@' first, only "***" is returned.
        var at = email.IndexOf('@');
        if (at <= 0)
        {
            return "***";
        }

        var local = email[..at];
        return (local.Length <= 2 ? local[..1] : local[..2]) + "***" + email[at..];
    }
}
