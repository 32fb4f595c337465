/*
 * Reads what a file's content says about it with TagLibSharp: picture size, camera and GPS for
 * photos, duration and tags for music and video. Files TagLib cannot parse give no sections.
 * MusicTags does the same for the music library's title/artist/album/track reader.
 */
using System.Globalization;
using SyneVia.Core.Models;
using SyneVia.Core.Services;

namespace SyneVia.Launcher.Platform;

public sealed class FileMetadataReader : IFileMetadataReader
{
    public FileMetadata Read(string physicalPath, StorageItem item)
    {
        using var file = Open(physicalPath);
        if (file is null) return new FileMetadata();
        var sections = new List<FileDetailSection>();
        var properties = file.Properties;
        var media = new List<FileDetailEntry>();
        if (properties is not null)
        {
            if (properties.PhotoWidth > 0) media.Add(new("Dimensiones", $"{properties.PhotoWidth} × {properties.PhotoHeight}"));
            if (properties.VideoWidth > 0) media.Add(new("Resolución", $"{properties.VideoWidth} × {properties.VideoHeight}"));
            if (properties.Duration > TimeSpan.Zero) media.Add(new("Duración", properties.Duration.ToString(properties.Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture)));
            if (properties.AudioBitrate > 0) media.Add(new("Bitrate", $"{properties.AudioBitrate} kbps"));
            if (properties.AudioSampleRate > 0) media.Add(new("Frecuencia", $"{properties.AudioSampleRate} Hz"));
        }
        if (media.Count > 0) sections.Add(new FileDetailSection("Contenido", media));

        var tags = new List<FileDetailEntry>();
        var tag = file.Tag;
        Add(tags, "Título", tag.Title);
        Add(tags, "Artista", tag.JoinedPerformers);
        Add(tags, "Álbum", tag.Album);
        if (tag.Year > 0) tags.Add(new("Año", tag.Year.ToString(CultureInfo.InvariantCulture)));
        Add(tags, "Género", tag.JoinedGenres);
        if (tags.Count > 0) sections.Add(new FileDetailSection("Etiquetas", tags));

        double? latitude = null, longitude = null;
        if (file.Tag is TagLib.Image.CombinedImageTag image)
        {
            var camera = new List<FileDetailEntry>();
            Add(camera, "Cámara", string.Join(' ', new[] { image.Make, image.Model }.Where(v => !string.IsNullOrWhiteSpace(v))));
            if (image.DateTime is DateTime taken) camera.Add(new("Fecha de captura", taken.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
            if (image.FNumber is double f and > 0) camera.Add(new("Apertura", $"f/{f.ToString("0.#", CultureInfo.InvariantCulture)}"));
            if (image.ExposureTime is double t and > 0) camera.Add(new("Exposición", t < 1 ? $"1/{Math.Round(1 / t)} s" : $"{t} s"));
            if (image.ISOSpeedRatings is uint iso and > 0) camera.Add(new("ISO", iso.ToString(CultureInfo.InvariantCulture)));
            if (image.FocalLength is double focal and > 0) camera.Add(new("Distancia focal", $"{focal.ToString("0.#", CultureInfo.InvariantCulture)} mm"));
            if (camera.Count > 0) sections.Add(new FileDetailSection("Cámara", camera));
            latitude = image.Latitude;
            longitude = image.Longitude;
        }
        return new FileMetadata { Sections = sections, Latitude = latitude, Longitude = longitude };
    }

    /// <summary>Installed as MusicService.TagReader: blank tags stay null, so the library falls back to the file name.</summary>
    public static MusicTags ReadMusicTags(string physicalPath)
    {
        using var file = Open(physicalPath);
        if (file is null) return new MusicTags(null, null, null, null);
        static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        var duration = file.Properties?.Duration;
        return new MusicTags(Clean(file.Tag.Title), Clean(file.Tag.JoinedPerformers), Clean(file.Tag.Album),
            duration > TimeSpan.Zero ? duration : null);
    }

    internal static TagLib.File? Open(string path)
    {
        try { return TagLib.File.Create(path); }
        catch (Exception ex) when (ex is TagLib.UnsupportedFormatException or TagLib.CorruptFileException or IOException) { return null; }
    }

    private static void Add(List<FileDetailEntry> entries, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) entries.Add(new FileDetailEntry(label, value.Trim()));
    }
}
