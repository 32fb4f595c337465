/*
 * Process-wide notices: views raise them here and whichever main window is open shows them as
 * toasts. Notification is static, so a listener must unsubscribe when its window closes.
 */

namespace SyneVia.Client.Services;

public enum NotificationKind { Info, Success, Error }

public sealed record UiNotification(NotificationKind Kind, string Message, string? Details = null, string? CorrelationId = null);

public static class UiNotifications
{
    public static event Action<UiNotification>? Notification;

    public static void Info(string message) => Raise(new(NotificationKind.Info, message));

    public static void Success(string message) => Raise(new(NotificationKind.Success, message));

    public static void Error(string message) => Raise(new(NotificationKind.Error, message));

    /// <summary>El aviso lleva el motivo legible y, en los detalles, la excepción completa.</summary>
    public static void ReportError(string message, Exception ex)
        => Raise(new(NotificationKind.Error, message + " " + Ui.Describe(ex), ex.ToString()));

    private static void Raise(UiNotification notification) => Notification?.Invoke(notification);
}
