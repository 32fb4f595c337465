/*
 * Classifies files by extension: the category stored in the catalog, the default folder of each
 * category inside a user's files root, the MIME type sent with downloads, and whether the name is
 * an image, a video or audio and can get a thumbnail. Unknown extensions are Other and
 * application/octet-stream; the comparison ignores letter case.
 */
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public static class FileClassifier
{
    /// <summary>
    /// One entry per extension holds both the category and the MIME type, so adding an extension
    /// here gives Classify and GetMimeType a result at once. Several extensions share a MIME type,
    /// for example "jpg" and "jpeg" both give image/jpeg. Raw camera formats, svg and ico are filed
    /// under Photos, so IsImage is true for them, but ThumbnailExtensions does not list them.
    /// </summary>
    private static readonly Dictionary<string, (FileCategory Category, string Mime)> Types =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["jpg"] = (FileCategory.Photos, "image/jpeg"), ["jpeg"] = (FileCategory.Photos, "image/jpeg"),
            ["png"] = (FileCategory.Photos, "image/png"), ["gif"] = (FileCategory.Photos, "image/gif"),
            ["webp"] = (FileCategory.Photos, "image/webp"), ["bmp"] = (FileCategory.Photos, "image/bmp"),
            ["heic"] = (FileCategory.Photos, "image/heic"), ["heif"] = (FileCategory.Photos, "image/heif"),
            ["tif"] = (FileCategory.Photos, "image/tiff"), ["tiff"] = (FileCategory.Photos, "image/tiff"),
            ["avif"] = (FileCategory.Photos, "image/avif"), ["svg"] = (FileCategory.Photos, "image/svg+xml"),
            ["ico"] = (FileCategory.Photos, "image/x-icon"), ["dng"] = (FileCategory.Photos, "image/x-adobe-dng"),
            ["cr2"] = (FileCategory.Photos, "image/x-canon-cr2"), ["nef"] = (FileCategory.Photos, "image/x-nikon-nef"),
            ["arw"] = (FileCategory.Photos, "image/x-sony-arw"),

            ["mp4"] = (FileCategory.Videos, "video/mp4"), ["m4v"] = (FileCategory.Videos, "video/x-m4v"),
            ["mov"] = (FileCategory.Videos, "video/quicktime"), ["mkv"] = (FileCategory.Videos, "video/x-matroska"),
            ["webm"] = (FileCategory.Videos, "video/webm"), ["avi"] = (FileCategory.Videos, "video/x-msvideo"),
            ["wmv"] = (FileCategory.Videos, "video/x-ms-wmv"), ["3gp"] = (FileCategory.Videos, "video/3gpp"),
            ["mpg"] = (FileCategory.Videos, "video/mpeg"), ["mpeg"] = (FileCategory.Videos, "video/mpeg"),
            ["flv"] = (FileCategory.Videos, "video/x-flv"), ["mts"] = (FileCategory.Videos, "video/mp2t"),

            ["mp3"] = (FileCategory.Audio, "audio/mpeg"), ["m4a"] = (FileCategory.Audio, "audio/mp4"),
            ["aac"] = (FileCategory.Audio, "audio/aac"), ["wav"] = (FileCategory.Audio, "audio/wav"),
            ["flac"] = (FileCategory.Audio, "audio/flac"), ["ogg"] = (FileCategory.Audio, "audio/ogg"),
            ["oga"] = (FileCategory.Audio, "audio/ogg"), ["opus"] = (FileCategory.Audio, "audio/opus"),
            ["wma"] = (FileCategory.Audio, "audio/x-ms-wma"), ["aiff"] = (FileCategory.Audio, "audio/aiff"),
            ["mid"] = (FileCategory.Audio, "audio/midi"), ["midi"] = (FileCategory.Audio, "audio/midi"),

            ["pdf"] = (FileCategory.Documents, "application/pdf"), ["txt"] = (FileCategory.Documents, "text/plain"),
            ["md"] = (FileCategory.Documents, "text/markdown"), ["rtf"] = (FileCategory.Documents, "application/rtf"),
            ["csv"] = (FileCategory.Documents, "text/csv"), ["json"] = (FileCategory.Documents, "application/json"),
            ["xml"] = (FileCategory.Documents, "application/xml"), ["html"] = (FileCategory.Documents, "text/html"),
            ["htm"] = (FileCategory.Documents, "text/html"), ["epub"] = (FileCategory.Documents, "application/epub+zip"),
            ["doc"] = (FileCategory.Documents, "application/msword"),
            ["docx"] = (FileCategory.Documents, "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
            ["xls"] = (FileCategory.Documents, "application/vnd.ms-excel"),
            ["xlsx"] = (FileCategory.Documents, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
            ["ppt"] = (FileCategory.Documents, "application/vnd.ms-powerpoint"),
            ["pptx"] = (FileCategory.Documents, "application/vnd.openxmlformats-officedocument.presentationml.presentation"),
            ["odt"] = (FileCategory.Documents, "application/vnd.oasis.opendocument.text"),
            ["ods"] = (FileCategory.Documents, "application/vnd.oasis.opendocument.spreadsheet"),
            ["odp"] = (FileCategory.Documents, "application/vnd.oasis.opendocument.presentation"),

            ["zip"] = (FileCategory.Archives, "application/zip"), ["rar"] = (FileCategory.Archives, "application/vnd.rar"),
            ["7z"] = (FileCategory.Archives, "application/x-7z-compressed"), ["tar"] = (FileCategory.Archives, "application/x-tar"),
            ["gz"] = (FileCategory.Archives, "application/gzip"), ["tgz"] = (FileCategory.Archives, "application/gzip"),
            ["bz2"] = (FileCategory.Archives, "application/x-bzip2"), ["xz"] = (FileCategory.Archives, "application/x-xz"),
            ["iso"] = (FileCategory.Archives, "application/x-iso9660-image"),
        };

    /// <summary>Raster images and videos, the kinds the thumbnail providers can render.</summary>
    private static readonly HashSet<string> ThumbnailExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "webp", "bmp", "heic", "heif", "tif", "tiff", "avif",
        "mp4", "m4v", "mov", "mkv", "webm", "avi", "wmv", "3gp", "mpg", "mpeg"
    };

    /// <summary>
    /// A null or empty name, or a name with no extension, looks up the empty string, which is not
    /// in the table, so the result is Other. Only the last extension counts: "backup.tar.gz" looks
    /// up "gz" and gives Archives.
    /// </summary>
    public static FileCategory Classify(string? fileName)
        => Types.TryGetValue(Extension(fileName), out var type) ? type.Category : FileCategory.Other;

    /// <summary>
    /// This uses the same lookup as Classify, so a known extension always has both a category and a
    /// MIME type. For example, "notes.MD" looks up "MD", which matches the "md" entry and gives
    /// text/markdown, while "setup.exe" gives application/octet-stream.
    /// </summary>
    public static string GetMimeType(string? fileName)
        => Types.TryGetValue(Extension(fileName), out var type) ? type.Mime : "application/octet-stream";

    /// <summary>The category folders IrisPaths creates in every files root: "photos", "videos", ...</summary>
    public static string GetCategoryFolder(FileCategory category) => category.ToString().ToLowerInvariant();

    /// <summary>
    /// This is derived from the category and not from ThumbnailExtensions, so "logo.svg" counts as
    /// an image even though SupportsThumbnail is false for it.
    /// </summary>
    public static bool IsImage(string? fileName) => Classify(fileName) == FileCategory.Photos;
    /// <summary>
    /// Videos such as "clip.flv" or "clip.mts" return true here but false from SupportsThumbnail,
    /// because that method checks only its own set.
    /// </summary>
    public static bool IsVideo(string? fileName) => Classify(fileName) == FileCategory.Videos;
    /// <summary>
    /// Audio has no entries in ThumbnailExtensions, so a name that is true here never gets a
    /// thumbnail.
    /// </summary>
    public static bool IsAudio(string? fileName) => Classify(fileName) == FileCategory.Audio;
    /// <summary>
    /// This checks the separate ThumbnailExtensions set and ignores the category table. Adding a
    /// format here does not change its category, and adding one to Types does not make it
    /// thumbnailable.
    /// </summary>
    public static bool SupportsThumbnail(string? fileName) => ThumbnailExtensions.Contains(Extension(fileName));

    /// <summary>
    /// Null or empty names give the empty string without calling Path.GetExtension. Otherwise the
    /// extension is returned without its leading dot: "photo.JPG" gives "JPG", and ".gitignore"
    /// gives "gitignore", which matches no entry. Case is kept here because both tables compare
    /// with OrdinalIgnoreCase.
    /// </summary>
    private static string Extension(string? fileName)
        => string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetExtension(fileName).TrimStart('.');
}
