/*
 * Extension filters such as the automatic backup's file types and the clients' upload choices. A
 * filter is a case-insensitive set of bare lowercase extensions ("jpg", not ".jpg"); an empty set
 * means every file. It is stored as the extensions sorted and joined with ';', or null when empty.
 * Groups lists the common extensions per kind for pickers.
 */
namespace SyneVia.Core.Services;

public sealed record FileTypeGroup(string Label, IReadOnlyList<string> Extensions);

public static class FileTypeFilter
{
    private const int MaxExtensionLength = 16;

    public static IReadOnlyList<FileTypeGroup> Groups { get; } =
    [
        new("Fotos", ["jpg", "jpeg", "png", "gif", "webp", "heic", "bmp", "tiff"]),
        new("Videos", ["mp4", "mov", "mkv", "avi", "webm", "3gp"]),
        new("Música", ["mp3", "m4a", "flac", "wav", "ogg", "aac"]),
        new("Documentos", ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "odt", "csv"]),
        new("Comprimidos", ["zip", "rar", "7z", "tar", "gz"]),
    ];

    /// <summary>
    /// " *.JPG " and ".jpg" both give "jpg"; empty text, or anything other than letters, digits,
    /// '-' or '_' up to 16 characters, gives null.
    /// </summary>
    public static string? Normalize(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return null;
        var value = extension.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant();
        if (value.Length is 0 or > MaxExtensionLength) return null;
        return value.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_') ? value : null;
    }

    /// <summary>Accepts ';', ',' or whitespace between entries and drops invalid ones.</summary>
    public static HashSet<string> Parse(string? value)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value)) return result;
        foreach (var part in value.Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (Normalize(part) is { } extension) result.Add(extension);
        }
        return result;
    }

    public static string? Serialize(IEnumerable<string>? extensions)
    {
        var normalized = Normalized(extensions);
        return normalized.Count == 0 ? null : string.Join(';', normalized);
    }

    /// <summary>".jpg, .png" for the selected extensions, sorted.</summary>
    public static string Describe(IEnumerable<string>? extensions)
        => string.Join(", ", Normalized(extensions).Select(extension => "." + extension));

    /// <summary>True for any file when the set is null or empty, otherwise when its extension is in it.</summary>
    public static bool Matches(string path, IReadOnlySet<string>? extensions)
    {
        if (extensions is null || extensions.Count == 0) return true;
        return Normalize(Path.GetExtension(path)) is { } extension && extensions.Contains(extension);
    }

    private static List<string> Normalized(IEnumerable<string>? extensions)
        => (extensions ?? [])
            .Select(Normalize)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
}
