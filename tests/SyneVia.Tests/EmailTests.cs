/*
 * Tests account flows that mail a six-digit code: registration through the API and through the web
 * sign-up routes, and linking an email and then resetting a forgotten password. Each test instance
 * starts a Python SMTP script on a free port, which writes each mail it receives as a file in this
 * instance's mail folder. The instance also points the shared server's SMTP settings at that
 * script. CodeSentTo reads those files back to pull out a code, so it only finds a code after the
 * request that mailed it. Dispose kills the script's process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace SyneVia.Tests;

/// <summary>Account jobs that mail a code, through the SMTP stand-in set in the server's SMTP settings.</summary>
[Collection("program")]
public sealed class EmailTests : IDisposable
{
    private readonly ProgramFixture _program;
    private readonly Process _smtp;
    /// <summary>
    /// A new GUID per test instance, so CodeSentTo only sees mail written by this instance's
    /// script.
    /// </summary>
    private readonly string _mailFolder;

    public EmailTests(ProgramFixture program)
    {
        _program = program;
        _mailFolder = Path.Combine(program.Root, "mail-" + Guid.NewGuid().ToString("N"));
        var port = ProgramFixture.FreePort();
        var stub = ProgramFixture.StubPath("smtp/smtp_stub.py");
        // The script gets the port and the mail folder as arguments; the paths are quoted so they
        // may contain spaces.
        _smtp = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" {port} \"{_mailFolder}\"") { RedirectStandardOutput = true })!;
        // Reading the script's first output line blocks until it prints, so the settings below are
        // not used before it is listening.
        _smtp.StandardOutput.ReadLine(); // listening
        // These settings live on the shared host, so from here on any mail the server sends in
        // this collection goes to this instance's script.
        program.Host.Settings.SmtpHost = "127.0.0.1";
        program.Host.Settings.SmtpPort = port;
        program.Host.Settings.SmtpSecurity = "none";
        program.Host.Settings.MailFromAddress = "servidor@example.test";
    }

    public void Dispose() => _smtp.Kill();

    /// <summary>The 6-digit code of the last mail sent to the address.</summary>
    private string CodeSentTo(string address)
    {
        // Files are sorted by name and the last match is taken. This yields the newest mail to the
        // address when file names sort in send order. Checking both "To: address" and "<address>"
        // matches either header form.
        var mail = Directory.GetFiles(_mailFolder).Order().Select(File.ReadAllText).Last(text => text.Contains("To: " + address) || text.Contains("<" + address + ">"));
        // The body starts after the first blank line (CRLF CRLF). For example, if that sequence is
        // found at index 120, the body starts at 124. Its line breaks are removed and the rest is
        // base64-decoded as UTF-8.
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(mail[(mail.IndexOf("\r\n\r\n") + 4)..].Replace("\r\n", "")));
        // The word boundaries keep a longer run of digits from matching. With no match, Value is
        // an empty string.
        return Regex.Match(body, @"\b\d{6}\b").Value;
    }

    [Fact]
    public async Task RegistrationIsConfirmedWithTheMailedCodeAndWaitsForApproval()
    {
        var http = _program.Http;
        // 202 Accepted here means a code was mailed and the registration is not finished yet.
        var register = await http.PostAsJsonAsync("/api/v1/auth/register/email", new { username = "gema", email = "gema@example.test", password = ProgramFixture.Password, firstName = "Gema" });
        Assert.True(register.StatusCode == HttpStatusCode.Accepted, await register.Content.ReadAsStringAsync());
        // Resend also answers 202. Because CodeSentTo takes the last mail, the code used below is
        // the resent one.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync("/api/v1/auth/register/resend", new { email = "gema@example.test" })).StatusCode);
        var code = CodeSentTo("gema@example.test");

        // Picks a wrong code that is sure to differ from the real one, whatever the real one is.
        var wrong = await http.PostAsJsonAsync("/api/v1/auth/register/verify", new { email = "gema@example.test", code = code == "000000" ? "111111" : "000000" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        var verified = await http.PostAsJsonAsync("/api/v1/auth/register/verify", new { email = "gema@example.test", code });
        Assert.True(verified.StatusCode == HttpStatusCode.Accepted, await verified.Content.ReadAsStringAsync());
        Assert.Equal("pending", (await ProgramFixture.JsonAsync(verified)).GetProperty("status").GetString());
        // The verified account is still pending, so signing in must fail until it is approved.
        Assert.False((await _program.LoginAsync("gema", ProgramFixture.Password)).IsSuccessStatusCode);
        // A code past its time is refused as expired.
        await http.PostAsJsonAsync("/api/v1/auth/register/email", new { username = "lidia", email = "lidia@example.test", password = ProgramFixture.Password });
        // Opens the server's database directly to move this pending registration's expiry one
        // minute into the past. A result of 1 from ExecuteNonQuery confirms that exactly one row
        // matched.
        using (var connection = _program.Host.Database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE pending_registrations SET expires_at = $past WHERE email = $email";
            command.Parameters.AddWithValue("$past", DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"));
            command.Parameters.AddWithValue("$email", "lidia@example.test");
            Assert.Equal(1, command.ExecuteNonQuery());
        }
        var expired = await http.PostAsJsonAsync("/api/v1/auth/register/verify", new { email = "lidia@example.test", code = CodeSentTo("lidia@example.test") });
        Assert.Equal("expired_code", (await ProgramFixture.JsonAsync(expired)).GetProperty("code").GetString());
        // The same username can't register again.
        var again = await http.PostAsJsonAsync("/api/v1/auth/register/email", new { username = "gema", email = "otra@example.test", password = ProgramFixture.Password });
        // A different email doesn't help: the username taken above still blocks the registration.
        Assert.False(again.IsSuccessStatusCode);
    }

    [Fact]
    public async Task LinkedEmailReceivesTheResetCodeForAForgottenPassword()
    {
        using var client = await _program.SignInAsync("hugo");
        // Linking needs the current password. It answers 202 and mails a code to the new address.
        var begin = await client.PostAsJsonAsync("/api/v1/auth/email", new { email = "hugo.nuevo@example.test", currentPassword = ProgramFixture.Password });
        Assert.True(begin.StatusCode == HttpStatusCode.Accepted, await begin.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/v1/auth/email/confirm", new { code = CodeSentTo("hugo.nuevo@example.test") })).StatusCode);

        // The forgot-password request goes through the shared client with no sign-in.
        Assert.Equal(HttpStatusCode.Accepted, (await _program.Http.PostAsJsonAsync("/api/v1/auth/password/forgot", new { email = "hugo.nuevo@example.test" })).StatusCode);
        var code = CodeSentTo("hugo.nuevo@example.test");
        const string newPassword = "Otra-Clave-Segura-2027!";
        var wrong = await _program.Http.PostAsJsonAsync("/api/v1/auth/password/reset", new { email = "hugo.nuevo@example.test", code = code == "000000" ? "111111" : "000000", newPassword });
        Assert.False(wrong.IsSuccessStatusCode);
        var reset = await _program.Http.PostAsJsonAsync("/api/v1/auth/password/reset", new { email = "hugo.nuevo@example.test", code, newPassword });
        Assert.True(reset.StatusCode == HttpStatusCode.NoContent, await reset.Content.ReadAsStringAsync());
        // After the reset, the old password gets 401 and the new one succeeds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.LoginAsync("hugo", ProgramFixture.Password)).StatusCode);
        Assert.True((await _program.LoginAsync("hugo", newPassword)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task WebSignUpNeedsTheTermsAndIsConfirmedWithTheMailedCode()
    {
        var http = _program.Http;
        var body = new { username = "ivan", email = "ivan@example.test", password = ProgramFixture.Password, firstName = "Iván", lastName = "Gil", acceptTerms = false };
        // With acceptTerms false the web sign-up is refused with 400. The next call resends the
        // same data through a with-copy that changes only that flag.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/registro", body)).StatusCode);
        var registered = await http.PostAsJsonAsync("/api/registro", body with { acceptTerms = true });
        Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync());
        Assert.True((await http.PostAsJsonAsync("/api/registro/reenviar", new { email = "ivan@example.test" })).IsSuccessStatusCode);
        var confirmed = await http.PostAsJsonAsync("/api/registro/confirmar", new { email = "ivan@example.test", code = CodeSentTo("ivan@example.test") });
        Assert.True(confirmed.IsSuccessStatusCode, await confirmed.Content.ReadAsStringAsync());
        // The status is read from the host's user store rather than over HTTP.
        Assert.Equal("pending", _program.Host.Users.GetByUsername("ivan")!.Status);
    }
}
