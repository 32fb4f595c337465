/*
 * Outcomes of the account flows. AuthResult carries the signed-in or created user on success;
 * AuthOperationResult only reports success. Failures carry a message for people, a machine code
 * and, for rate limits, the seconds to wait.
 */
namespace SyneVia.Core.Models;

public sealed class AuthResult
{
    public bool Success { get; init; }
    public User? User { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public int? RetryAfterSeconds { get; init; }

    public static AuthResult Ok(User user) => new() { Success = true, User = user };

    public static AuthResult Fail(string error, string? code = null, int? retryAfterSeconds = null)
        => new() { Error = error, Code = code, RetryAfterSeconds = retryAfterSeconds };
}

public sealed class AuthOperationResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public int? RetryAfterSeconds { get; init; }

    public static AuthOperationResult Ok() => new() { Success = true };

    public static AuthOperationResult Fail(string error, string? code = null, int? retryAfterSeconds = null)
        => new() { Error = error, Code = code, RetryAfterSeconds = retryAfterSeconds };
}
