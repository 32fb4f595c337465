/*
 * Turns an authentication code into a Base64 HMAC-SHA256 tag keyed by an application key and bound
 * to a context string, and checks a presented code against a stored tag. Protect and Verify share
 * one derivation, so a code tagged under one context fails under any other.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyneVia.Core.Security;

/// <summary>
/// Protege los códigos de autenticación con una clave de la aplicación antes de
/// guardarlos. La verificación recibe el contexto en que se emitió, evitando que un
/// código válido para un flujo se use en otro.
/// </summary>
public sealed class AuthCodeProtector
{
    private readonly byte[] _key;

    public AuthCodeProtector(byte[] key)
    {
        // A null key or one shorter than 32 bytes is refused; ToArray copies the key, so later
        // changes to the caller's array do not affect it.
        if (key is null || key.Length < 32)
        {
            throw new ArgumentException("La clave de protección de códigos debe tener al menos 32 bytes.", nameof(key));
        }

        _key = key.ToArray();
    }

    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(32);

    public string Protect(string context, string code)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            throw new ArgumentException("El contexto del código es obligatorio.", nameof(context));
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("El código es obligatorio.", nameof(code));
        }

        // The newline separates context from code in the hashed bytes; the result is a 32-byte
        // tag, 44 Base64 characters.
        var material = Encoding.UTF8.GetBytes(context + "\n" + code);
        using var hmac = new HMACSHA256(_key);
        return Convert.ToBase64String(hmac.ComputeHash(material));
    }

    public bool Verify(string context, string code, string expected)
    {
        // A blank stored value fails without hashing; a blank context or code still throws from
        // Protect, since only FormatException is caught below.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        try
        {
            var actual = Convert.FromBase64String(Protect(context, code));
            // A stored value that is not valid Base64 raises FormatException and gives false;
            // FixedTimeEquals returns false for different lengths and compares equal lengths
            // without stopping at the first mismatch.
            var stored = Convert.FromBase64String(expected);
            return CryptographicOperations.FixedTimeEquals(actual, stored);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
