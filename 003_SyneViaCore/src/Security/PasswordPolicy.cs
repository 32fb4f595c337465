/*
 * Password rules shared by every place that sets a password. Validate throws ArgumentException with
 * a message meant for the user; it never looks at stored hashes.
 */
namespace SyneVia.Core.Security;

public static class PasswordPolicy
{
    public const int MinLength = 10;
    public const int MaxLength = 256;

    /// <summary>
    /// Requires 10 to 256 characters, at least two distinct characters, and that the password
    /// neither contains the username nor equals the server name (both ignoring case; either may be
    /// null when unknown).
    /// </summary>
    public static void Validate(string? password, string? username, string? serverName)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            throw new ArgumentException($"La contraseña debe tener al menos {MinLength} caracteres.");
        if (password.Length > MaxLength)
            throw new ArgumentException($"La contraseña no puede superar {MaxLength} caracteres.");
        if (password.Distinct().Count() < 2)
            throw new ArgumentException("La contraseña no puede repetir un único carácter.");
        if (!string.IsNullOrWhiteSpace(username)
            && password.Contains(username.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("La contraseña no puede contener el nombre de usuario.");
        if (!string.IsNullOrWhiteSpace(serverName)
            && string.Equals(password.Trim(), serverName.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("La contraseña no puede ser el nombre del servidor.");
    }
}
