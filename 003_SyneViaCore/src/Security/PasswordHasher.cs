/*
 * Hashes passwords with Argon2id under a random 16-byte salt. It stores algorithm, version, cost
 * parameters, salt and 32-byte hash together in one '$'-separated string. Verify reads the costs
 * back from that string, so hashes made with other cost settings still verify.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace SyneVia.Core.Security;

/// <summary>
/// Las contrasenas se guardan usando Argon2id. La verificacion sigue siendo
/// "derivar con la sal almacenada y comparar en tiempo constante"; se selecciona
/// el algoritmo memoria-intensivo para resistir ataques con GPU/ASIC.
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;

    /// <summary>64 MiB de memoria, 3 iteraciones y paralelismo 2.</summary>
    private const int MemoryKb = 64 * 1024;
    private const int Iterations = 3;
    private const int Parallelism = 2;

    public static string Hash(string password)
    {
        // Empty passwords are refused when hashing, and Verify returns false for them.
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("La contrasena no puede estar vacia.", nameof(password));
        }

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Derive(password, salt, MemoryKb, Iterations, Parallelism);
        // Resulting shape: "$argon2id$v=19$m=65536,t=3,p=2$", then the Base64 salt, "$", and the
        // Base64 hash.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"$argon2id$v=19$m={MemoryKb},t={Iterations},p={Parallelism}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
    }

    public static bool Verify(string password, string encodedHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(encodedHash))
        {
            return false;
        }

        try
        {
            // The leading '$' produces an empty first entry that RemoveEmptyEntries drops, leaving
            // exactly five parts for a well-formed value.
            var parts = encodedHash.Split('$', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 5 || parts[0] != "argon2id" || parts[1] != "v=19")
            {
                return false;
            }

            // Costs are read by position as m, t, p; the names before each '=' are not checked.
            var parameters = parts[2].Split(',');
            var memory = int.Parse(parameters[0].Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);
            var iterations = int.Parse(parameters[1].Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);
            var parallelism = int.Parse(parameters[2].Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);
            var salt = Convert.FromBase64String(parts[3]);
            var expected = Convert.FromBase64String(parts[4]);
            // The hash is derived again with the stored salt and costs; FixedTimeEquals also
            // returns false when the stored hash has a different length.
            var actual = Derive(password, salt, memory, iterations, parallelism);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch
        {
            // Any malformed piece, such as a missing '=', bad Base64 or an unusable cost, is
            // reported as a failed match instead of thrown.
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int memory, int iterations, int parallelism)
    {
        using var engine = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            MemorySize = memory,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };

        // MemorySize is in KiB, so 65536 means 64 MiB; the output length is fixed at HashSize
        // bytes.
        return engine.GetBytes(HashSize);
    }
}
