/*
 * Declares an email sender that reports whether it is configured and sends one EmailMessage
 * asynchronously, with an optional cancellation token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public interface IEmailSender
{
    bool IsConfigured { get; }
    Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}
