/*
 * A plain-text e-mail to a single recipient, as handed to IEmailSender.
 */
namespace SyneVia.Core.Models;

public sealed record EmailMessage(string To, string Subject, string Body)
{
    public static EmailMessage Create(string to, string subject, string body) => new(to, subject, body);
}
