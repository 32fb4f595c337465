/*
 * Raised when an e-mail cannot be handed to the SMTP server; the message is meant for the user.
 */
namespace SyneVia.Core.Services;

public sealed class EmailDeliveryException : Exception
{
    public EmailDeliveryException(string message) : base(message) { }
    public EmailDeliveryException(string message, Exception innerException) : base(message, innerException) { }
}
