using System;

namespace Entities.Persistence.Notifications;

public static class NotificationSystem
{
    #region Members

    /// <summary>
    /// Can be replaced at runtime and defaults to console output. Assigning null makes every call
    /// below throw NullReferenceException.
    /// </summary>
    public static INotificationSystem notifier { get; set; } = new ConsoleNotifier();

    #endregion

    #region Public Methods

    public static INotification
        Log(string message,
            NotificationType type = NotificationType.Info,
            string? buttonText = null,
            Action buttonAction = null,
            bool isPersistent = false,
            bool canBeRemoved = true) =>
        notifier.Log(message, type, buttonText, buttonAction, isPersistent, canBeRemoved);

    public static void Log(INotification notification) => notifier.Log(notification);

    public static void RemoveNotification(INotification notification)
    {
        notifier.RemoveNotification(notification);
    }

    #endregion
}
