/*
 * Makes PNG thumbnails for images with SkiaSharp and keeps them in the core's thumbnail folder,
 * keyed by file path, size and write time, so a changed file gets a fresh thumbnail. Files that
 * cannot be decoded (or thumbnails turned off in the settings) yield an empty path.
 */
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;
using SyneVia.Core.Services;

namespace SyneVia.Launcher.Platform;

public sealed class ThumbnailProvider(IrisPaths paths, SettingsService settings) : IThumbnailProvider
{
    public async Task<string> GetThumbnailPathAsync(string physicalPath, string fileName, int size, CancellationToken cancellationToken = default)
    {
        if (!settings.ThumbnailsEnabled || !File.Exists(physicalPath)) return string.Empty;
        var stamp = $"{Path.GetFullPath(physicalPath)}|{size}|{File.GetLastWriteTimeUtc(physicalPath).Ticks}";
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stamp))).ToLowerInvariant();
        var target = Path.Combine(paths.ThumbnailsDirectory, key[..2], key + ".png");
        if (File.Exists(target)) return target;

        var source = await File.ReadAllBytesAsync(physicalPath, cancellationToken).ConfigureAwait(false);
        using var bitmap = SKBitmap.Decode(source);
        if (bitmap is null) return string.Empty;
        var scale = Math.Min(1f, (float)size / Math.Max(bitmap.Width, bitmap.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
        using var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? bitmap.Copy();
        using var image = SKImage.FromBitmap(resized);
        using var png = image.Encode(SKEncodedImageFormat.Png, 90);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".tmp";
        await File.WriteAllBytesAsync(temp, png.ToArray(), cancellationToken).ConfigureAwait(false);
        File.Move(temp, target, overwrite: true);
        return target;
    }
}
