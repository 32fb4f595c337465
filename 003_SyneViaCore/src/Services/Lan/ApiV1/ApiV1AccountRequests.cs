/*
 * Request bodies of the e-mail account routes (sign-up with code, password reset, e-mail linking)
 * and of the preferences update. Every field is optional so a missing one reaches the service as
 * empty and is rejected there with its own message.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1RegisterEmailRequest(
    string? Username, string? Email, string? Password, string? FirstName, string? LastName);

/// <summary>Also reused by the resend-registration route, which needs only the e-mail.</summary>
internal sealed record ApiV1PasswordForgotRequest(string? Email);

internal sealed record ApiV1PasswordResetRequest(string? Email, string? Code, string? NewPassword);

internal sealed record ApiV1RegisterVerifyRequest(string? Email, string? Code);

internal sealed record ApiV1EmailLinkRequest(string? Email, string? CurrentPassword);

internal sealed record ApiV1EmailConfirmRequest(string? Code);

/// <summary>A null field leaves that preference unchanged.</summary>
internal sealed record ApiV1PreferencesRequest(
    int? PlayerVolume, bool? PlayerMuted, string? UploadFileTypes, bool? ValnenoVoice);
