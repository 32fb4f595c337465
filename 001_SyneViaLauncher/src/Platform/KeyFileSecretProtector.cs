/*
 * Secret protector for machines without DPAPI (anything but Windows): AES-GCM with a random
 * 256-bit key kept in a file readable only by the owner. Protect returns base64 of
 * nonce | tag | cipher text, which Unprotect takes back.
 */
using System.Security.Cryptography;
using System.Text;
using SyneVia.Core.Platform;

namespace SyneVia.Launcher.Platform;

public sealed class KeyFileSecretProtector(string keyPath) : ISecretProtector
{
    private readonly Lazy<byte[]> _key = new(() => LoadOrCreateKey(keyPath));

    public string Protect(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var output = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(_key.Value, 16);
        aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
        return Convert.ToBase64String(output);
    }

    public string Unprotect(string protectedBase64)
    {
        var data = Convert.FromBase64String(protectedBase64);
        if (data.Length < 28) throw new CryptographicException("El secreto protegido está incompleto.");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(_key.Value, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
