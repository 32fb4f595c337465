using System.Globalization;
using System.Text;

namespace SyneVia.Core.Services.Lan;

internal static class LanPairingPayload
{
    public const int Version = 1;
    public const int MaxNameLength = 128;
    public const string Scheme = "iris";
    public const string Host = "pair";

    public static string Create(string baseUrl, Guid serverId, string serverName, string fingerprintSha256)
    {
        var canonicalBase = NormalizeBaseUrl(baseUrl);
        var canonicalName = NormalizeName(serverName);
        var canonicalFingerprint = NormalizeFingerprint(fingerprintSha256);

        var payload = new StringBuilder(192);
        payload.Append(Scheme).Append("://").Append(Host)
            .Append("?v=").Append(Version.ToString(CultureInfo.InvariantCulture));
        // The address and name are percent-escaped because they can contain ':', '/' or spaces;
        // the identifier and fingerprint contain only hex digits and dashes, so they are appended
        // unescaped.
        payload.Append("&u=").Append(Uri.EscapeDataString(canonicalBase));
        payload.Append("&s=").Append(serverId.ToString("D", CultureInfo.InvariantCulture));
        payload.Append("&f=").Append(canonicalFingerprint);
        payload.Append("&n=").Append(Uri.EscapeDataString(canonicalName));

        return payload.ToString();
    }

    internal static string NormalizeBaseUrl(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath is not "" and not "/" ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException("La direccion del servidor debe ser una URL HTTPS sin ruta.", nameof(baseUrl));
        }

        if (uri.Port is < 1 or > 65535)
        {
            throw new ArgumentException("El puerto de la direccion no es valido.", nameof(baseUrl));
        }

        return uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).TrimEnd('/');
    }

    internal static string NormalizeFingerprint(string fingerprintSha256)
    {
        // Accepts colon- or dash-separated forms, so 32 pairs written "AB:CD:..." collapse to 64
        // characters; null becomes empty and then fails the length check.
        var canonical = (fingerprintSha256 ?? string.Empty)
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim();
        // Trim runs only after the separators are removed, so spaces inside the value still fail
        // this check.
        if (canonical.Length != 64 || !canonical.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("La huella SHA-256 no es valida.", nameof(fingerprintSha256));
        }

        return canonical.ToUpperInvariant();
    }

    internal static string NormalizeName(string serverName)
    {
        // Splitting with a null separator array splits on any whitespace; control characters are
        // then stripped from each piece, and pieces left empty are dropped, so "  Home\tNAS  "
        // becomes "Home NAS".
        var washed = (serverName ?? string.Empty)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Select(part => new string(part.Where(ch => !char.IsControl(ch)).ToArray()))
            .Where(part => part.Length > 0);
        var canonical = string.Join(' ', washed);

        if (canonical.Length == 0)
        {
            // A null, blank or control-only name falls back to this fixed display name instead of
            // throwing.
            canonical = "SYNEVIA";
        }

        // A 200-character name keeps only its first 128 characters.
        return canonical.Length <= MaxNameLength ? canonical : canonical[..MaxNameLength];
    }
}
