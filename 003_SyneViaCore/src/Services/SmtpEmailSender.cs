/*
 * Sends one plain-text e-mail per call by speaking SMTP directly over a TcpClient, using the host,
 * port, security mode, sender and login taken from SettingsService. SendAsync drives the whole
 * session: connect, optional implicit TLS, greeting, EHLO, optional STARTTLS upgrade with a second
 * EHLO, optional login, then MAIL FROM, RCPT TO, DATA and QUIT. Each step goes through
 * CommandAsync or Expect, which read a full reply with ReadResponseAsync and turn any unexpected
 * code into an EmailDeliveryException. Every socket, TLS and timeout failure is also reported as
 * EmailDeliveryException, except cancellation requested by the caller once connected.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Authentication;
using System.Text;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

public sealed class SmtpEmailSender : IEmailSender
{
    /// <summary>
    /// Read on every call, so settings changed at runtime apply to the next message.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly ISecretProtector _secretProtector;

    public SmtpEmailSender(SettingsService settings)
    {
        _settings = settings;
        _secretProtector = PlatformFactory.SecretProtector;
    }

    /// <summary>
    /// True only when a host is set, the sender address is valid, and either no username is
    /// configured or the stored protected password unprotects to a non-empty value.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_settings.SmtpHost) &&
        EmailAddress.IsValid(_settings.MailFromAddress, out _) &&
        (string.IsNullOrWhiteSpace(_settings.SmtpUsername) ||
         !string.IsNullOrEmpty(_secretProtector.Unprotect(_settings.Get(SettingsService.KeySmtpPasswordProtected, null))));

    /// <summary>
    /// Validation happens before any network traffic, so an unconfigured sender or a bad recipient
    /// fails without opening a socket.
    /// </summary>
    public async Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            throw new EmailDeliveryException("El envío de correo no está configurado.");
        ArgumentNullException.ThrowIfNull(message);
        if (!EmailAddress.IsValid(message.To, out var recipient))
            throw new EmailDeliveryException("La dirección del destinatario no es válida.");
        if (!EmailAddress.IsValid(_settings.MailFromAddress, out var fromAddress))
            throw new EmailDeliveryException("La dirección remitente no es válida.");

        var host = _settings.SmtpHost.Trim();
        var port = _settings.SmtpPort;
        var security = _settings.SmtpSecurity;
        var username = _settings.SmtpUsername.Trim();
        // A server without login has no stored password to unprotect.
        var password = username.Length == 0 ? string.Empty : _secretProtector.Unprotect(_settings.Get(SettingsService.KeySmtpPasswordProtected, null)) ?? string.Empty;

        // One 45-second budget covers the whole exchange, not each command; the linked source also
        // honours the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(TimeSpan.FromSeconds(45));
        var token = linked.Token;
        using var tcp = new TcpClient { NoDelay = true };
        // Both a socket error and cancellation during connect, including cancellation by the
        // caller, are wrapped as EmailDeliveryException.
        try { await tcp.ConnectAsync(host, port, token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException)
        { throw new EmailDeliveryException($"No se pudo conectar con el servidor SMTP {host}:{port}. {exception.Message}", exception); }

        // Kept outside the try so the finally block can dispose whichever of these were created;
        // tcp itself is disposed by its using.
        Stream? tlsStream = null;
        StreamReader? reader = null;
        StreamWriter? writer = null;
        try
        {
            Stream stream = tcp.GetStream();
            // "ssl" means implicit TLS, negotiated before the server's greeting is read; any value
            // other than "ssl" or "starttls" leaves the session in plain text.
            if (security == "ssl")
            {
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                }, token).ConfigureAwait(false);
                tlsStream = ssl;
                stream = ssl;
            }
            (reader, writer) = CreateSession(stream);
            Expect(await ReadResponseAsync(reader, token).ConfigureAwait(false), 220, "saludo inicial");
            var capabilities = await CommandAsync(writer, reader, "EHLO " + LocalHostName(), 250, token).ConfigureAwait(false);
            // With "starttls" the server must advertise it in the EHLO reply, otherwise the send
            // stops rather than continuing unencrypted.
            if (security == "starttls")
            {
                if (!capabilities.Text.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase))
                    throw new EmailDeliveryException("El servidor SMTP no anunció STARTTLS. Si usa TLS implícito, selecciona la opción SSL/TLS.");
                await CommandAsync(writer, reader, "STARTTLS", 220, token).ConfigureAwait(false);
                // The old reader may hold buffered plain-text bytes, so it is discarded before the
                // TLS handshake; leaveOpen in CreateSession keeps the network stream alive through
                // these disposals.
                reader.Dispose(); writer.Dispose(); reader = null; writer = null;
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                }, token).ConfigureAwait(false);
                tlsStream = ssl;
                stream = ssl;
                (reader, writer) = CreateSession(stream);
                // Capabilities such as AUTH are read again after the upgrade, and only this
                // encrypted EHLO reply is passed to AuthenticateAsync.
                capabilities = await CommandAsync(writer, reader, "EHLO " + LocalHostName(), 250, token).ConfigureAwait(false);
            }
            if (!string.IsNullOrWhiteSpace(username))
                await AuthenticateAsync(writer, reader, capabilities, username, password, token).ConfigureAwait(false);
            await CommandAsync(writer, reader, "MAIL FROM:<" + fromAddress + ">", 250, token).ConfigureAwait(false);
            // 251 (user not local, will forward) is accepted alongside 250.
            await CommandAsync(writer, reader, "RCPT TO:<" + recipient + ">", 250, 251, token).ConfigureAwait(false);
            await CommandAsync(writer, reader, "DATA", 354, token).ConfigureAwait(false);
            await WriteRawAsync(writer, BuildMessage(recipient, message.Subject, message.Body, fromAddress), token).ConfigureAwait(false);
            // After the message data the server replies without a new command, so the reply is
            // read directly.
            Expect(await ReadResponseAsync(reader, token).ConfigureAwait(false), 250, "confirmación del mensaje");
            // Errors on QUIT are ignored because the server has already accepted the message with
            // 250.
            try { await CommandAsync(writer, reader, "QUIT", 221, token).ConfigureAwait(false); } catch { }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { throw new EmailDeliveryException("El servidor SMTP tardó demasiado en responder."); }
        catch (AuthenticationException exception)
        { throw new EmailDeliveryException("No se pudo establecer una conexión TLS segura con el servidor SMTP. " + exception.Message, exception); }
        catch (IOException exception)
        { throw new EmailDeliveryException("Se interrumpió la conexión con el servidor SMTP. " + exception.Message, exception); }
        finally
        { writer?.Dispose(); reader?.Dispose(); tlsStream?.Dispose(); }
    }

    /// <summary>
    /// ASCII is enough on the wire because header text is encoded by EncodeHeader and the body is
    /// base64; leaveOpen is true so disposing the reader or writer never closes the underlying
    /// stream.
    /// </summary>
    private static (StreamReader Reader, StreamWriter Writer) CreateSession(Stream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true);
        var writer = new StreamWriter(stream, Encoding.ASCII, 4096, true) { NewLine = "\r\n", AutoFlush = true };
        return (reader, writer);
    }

    /// <summary>
    /// Convenience overloads for one or two acceptable reply codes.
    /// </summary>
    private static async Task<SmtpResponse> CommandAsync(StreamWriter writer, StreamReader reader, string command, int expectedCode, CancellationToken token) =>
        await CommandAsync(writer, reader, command, new[] { expectedCode }, token).ConfigureAwait(false);

    private static async Task<SmtpResponse> CommandAsync(
        StreamWriter writer, StreamReader reader, string command, int expectedCode1, int expectedCode2, CancellationToken token) =>
        await CommandAsync(writer, reader, command, new[] { expectedCode1, expectedCode2 }, token).ConfigureAwait(false);

    private static async Task<SmtpResponse> CommandAsync(
        StreamWriter writer, StreamReader reader, string command, int[] expectedCodes, CancellationToken token)
    {
        // Rejecting CR and LF stops a value coming from settings or the recipient from ending the
        // line and starting a second SMTP command.
        if (command.Contains('\r') || command.Contains('\n'))
            throw new EmailDeliveryException("El comando SMTP contiene caracteres no permitidos.");
        await writer.WriteAsync(command + "\r\n").ConfigureAwait(false);
        await writer.FlushAsync(token).ConfigureAwait(false);
        var response = await ReadResponseAsync(reader, token).ConfigureAwait(false);
        // The error shows only the command verb, so addresses are not repeated in the message.
        if (!expectedCodes.Contains(response.Code))
            throw new EmailDeliveryException($"El servidor SMTP rechazó «{command.Split(' ')[0]}» ({response.Code}): {Shorten(response.Text)}");
        return response;
    }

    /// <summary>
    /// Tries AUTH PLAIN first; only when that is not answered with 235 and the EHLO text mentions
    /// AUTH does it fall back to AUTH LOGIN.
    /// </summary>
    private static async Task AuthenticateAsync(
        StreamWriter writer, StreamReader reader, SmtpResponse capabilities, string username, string password, CancellationToken token)
    {
        if (string.IsNullOrEmpty(password))
            throw new EmailDeliveryException("Falta la contraseña SMTP configurada.");
        // PLAIN carries an empty authorisation identity, then user and password separated by NULs;
        // for user "a" and password "b" the bytes 00 61 00 62 encode as "AGEAYg==".
        var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + username + "\0" + password));
        await writer.WriteAsync("AUTH PLAIN " + plain + "\r\n").ConfigureAwait(false);
        await writer.FlushAsync(token).ConfigureAwait(false);
        var plainResponse = await ReadResponseAsync(reader, token).ConfigureAwait(false);
        if (plainResponse.Code == 235) return;
        if (capabilities.Text.Contains("AUTH", StringComparison.OrdinalIgnoreCase))
        {
            await writer.WriteAsync("AUTH LOGIN\r\n").ConfigureAwait(false);
            await writer.FlushAsync(token).ConfigureAwait(false);
            // LOGIN expects a 334 prompt before the username and another before the password; if
            // either prompt is missing, control falls through to the error reporting the PLAIN
            // reply.
            if ((await ReadResponseAsync(reader, token).ConfigureAwait(false)).Code == 334)
            {
                await writer.WriteAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(username)) + "\r\n").ConfigureAwait(false);
                await writer.FlushAsync(token).ConfigureAwait(false);
                if ((await ReadResponseAsync(reader, token).ConfigureAwait(false)).Code == 334)
                {
                    await writer.WriteAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)) + "\r\n").ConfigureAwait(false);
                    await writer.FlushAsync(token).ConfigureAwait(false);
                    var loginResponse = await ReadResponseAsync(reader, token).ConfigureAwait(false);
                    if (loginResponse.Code == 235) return;
                    throw new EmailDeliveryException($"El servidor SMTP rechazó las credenciales ({loginResponse.Code}): {Shorten(loginResponse.Text)}");
                }
            }
        }
        throw new EmailDeliveryException($"El servidor SMTP rechazó las credenciales ({plainResponse.Code}): {Shorten(plainResponse.Text)}");
    }

    /// <summary>
    /// Line endings are first normalised so bare LF becomes CRLF, each line starting with a period
    /// gets an extra period so the server does not read it as the end marker, and the lone "." line
    /// ends DATA.
    /// </summary>
    private async Task WriteRawAsync(StreamWriter writer, string raw, CancellationToken token)
    {
        var normalized = raw.Replace("\r\n", "\n").Replace("\n", "\r\n");
        var lines = normalized.Split("\r\n");
        foreach (var line in lines)
        {
            var stuffed = line.StartsWith('.') ? "." + line : line;
            await writer.WriteAsync(stuffed + "\r\n").ConfigureAwait(false);
        }
        if (!normalized.EndsWith("\r\n", StringComparison.Ordinal))
            await writer.WriteAsync("\r\n").ConfigureAwait(false);
        await writer.WriteAsync(".\r\n").ConfigureAwait(false);
        await writer.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Headers are joined with CRLF and followed by a blank line, then the UTF-8 body as base64 in
    /// 76-character lines; a 100-character encoding becomes lines of 76 and 24, and an empty body
    /// adds no lines.
    /// </summary>
    private string BuildMessage(string recipient, string subject, string body, string fromAddress)
    {
        var builder = new StringBuilder();
        // The "r" format gives the RFC 1123 date form in UTC.
        builder.Append("Date: ").Append(DateTimeOffset.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
        builder.Append("From: ").Append(EncodeHeader(_settings.MailFromName.Trim())).Append(" <").Append(fromAddress).Append(">\r\n");
        builder.Append("To: <").Append(recipient).Append(">\r\n");
        builder.Append("Subject: ").Append(EncodeHeader(subject)).Append("\r\n");
        // A new GUID per message gives a unique Message-ID under the local iris domain.
        builder.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@iris.local>\r\n");
        builder.Append("MIME-Version: 1.0\r\n");
        builder.Append("Content-Type: text/plain; charset=utf-8\r\n");
        builder.Append("Content-Transfer-Encoding: base64\r\n\r\n");
        var encodedBody = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
        for (var offset = 0; offset < encodedBody.Length; offset += 76)
            builder.Append(encodedBody, offset, Math.Min(76, encodedBody.Length - offset)).Append("\r\n");
        return builder.ToString();
    }

    /// <summary>
    /// CR and LF become spaces so a subject or sender name cannot add header lines; text that is
    /// all ASCII is kept as is, anything else becomes one UTF-8 base64 encoded-word.
    /// </summary>
    private static string EncodeHeader(string value)
    {
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return value.All(ch => ch < 128) ? value : "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
    }

    /// <summary>
    /// A reply line must begin with three digits; NumberStyles.None rejects signs and spaces. A
    /// multi-line reply such as "250-host", "250-STARTTLS", "250 OK" is read until a line with a
    /// space in the fourth position, joined with newlines, and keeps the code from its first line.
    /// </summary>
    private static async Task<SmtpResponse> ReadResponseAsync(StreamReader reader, CancellationToken token)
    {
        var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
        if (string.IsNullOrEmpty(line) || line.Length < 3 ||
            !int.TryParse(line.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            throw new EmailDeliveryException("El servidor SMTP devolvió una respuesta no válida.");
        var text = new StringBuilder(line);
        var current = line;
        while (current.Length > 3 && current[3] == '-')
        {
            // A closed connection yields null, treated as an empty line, which ends the loop.
            current = await reader.ReadLineAsync(token).ConfigureAwait(false) ?? string.Empty;
            text.Append('\n').Append(current);
            if (current.Length > 3 && current[3] == ' ') break;
        }
        return new SmtpResponse(code, text.ToString());
    }

    /// <summary>
    /// Used where a reply arrives without a command of our own: the greeting and the confirmation
    /// after the message data.
    /// </summary>
    private static void Expect(SmtpResponse response, int code, string stage)
    {
        if (response.Code != code)
            throw new EmailDeliveryException($"El servidor SMTP respondió {response.Code} durante {stage}: {Shorten(response.Text)}");
    }

    /// <summary>
    /// Flattens server text onto one line and cuts it to 300 characters plus an ellipsis for error
    /// messages.
    /// </summary>
    private static string Shorten(string text)
    {
        var single = text.Replace('\r', ' ').Replace('\n', ' ');
        return single.Length <= 300 ? single : single[..300] + "…";
    }

    private static string LocalHostName()
    {
        // Only letters, digits, hyphens and dots from the machine name are kept for EHLO, with
        // "localhost" when nothing remains.
        var name = new string(Dns.GetHostName().Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.').ToArray());
        return string.IsNullOrWhiteSpace(name) ? "localhost" : name;
    }

    private sealed record SmtpResponse(int Code, string Text);
}
